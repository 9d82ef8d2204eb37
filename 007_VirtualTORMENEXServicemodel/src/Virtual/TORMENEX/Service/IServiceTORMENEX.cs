using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

using Virtual.TORMENEX.Service.model;

namespace Virtual.TORMENEX.Service
{
  /// <summary>
  /// The JSON web API: each operation answers at its own name under the service address. Readers are GET, the
  /// others POST; a `string json` parameter is the request body as a JSON string (the object's JSON text, quoted),
  /// and id, name and format are the last part of the path.
  /// </summary>
  [ServiceContract]
  public interface IServiceTORMENEX
  {
    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "Activate", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    bool Activate(string json);

    [OperationContract]
    [WebGet(UriTemplate = "GetActivationCode", ResponseFormat = WebMessageFormat.Json)]
    ActCodeInfo GetActivationCode();

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "SetServiceConfiguration", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    ServiceTORMENEXConfiguration SetServiceConfiguration(string json);

    [OperationContract]
    [WebGet(UriTemplate = "GetServiceConfiguration", ResponseFormat = WebMessageFormat.Json)]
    ServiceTORMENEXConfiguration GetServiceConfiguration();

    [OperationContract]
    [WebGet(UriTemplate = "GetMasterState", ResponseFormat = WebMessageFormat.Json)]
    MasterStateInfo GetMasterState();

    [OperationContract]
    [WebGet(UriTemplate = "GetHistoricConnectionList", ResponseFormat = WebMessageFormat.Json)]
    HistoricResponse GetHistoricConnectionList();

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "AddSlaveInfo", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    bool AddSlaveInfo(string json);

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "UpdateSlaveInfo", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    bool UpdateSlaveInfo(string json);

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "DeleteSlaveInfo/{id}", ResponseFormat = WebMessageFormat.Json)]
    bool DeleteSlaveInfo(string id);

    [OperationContract]
    [WebGet(UriTemplate = "GetSlaveInfoList", ResponseFormat = WebMessageFormat.Json)]
    List<SlaveInfo> GetSlaveInfoList();

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "AddUser", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    bool AddUser(string json);

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "UpdateUser", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    bool UpdateUser(string json);

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "DeleteUser/{name}", ResponseFormat = WebMessageFormat.Json)]
    bool DeleteUser(string name);

    [OperationContract]
    [WebGet(UriTemplate = "GetUserList", ResponseFormat = WebMessageFormat.Json)]
    List<UserInfo> GetUserList();

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "Login", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    LoginUser Login(string json);

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "Logout")]
    void Logout();

    [OperationContract]
    [WebGet(UriTemplate = "GetLoginUser", ResponseFormat = WebMessageFormat.Json)]
    LoginUser GetLoginUser();

    [OperationContract]
    [WebGet(UriTemplate = "GetLastTrafficList/{format}", ResponseFormat = WebMessageFormat.Json)]
    List<TrafficResponse> GetLastTrafficList(string format);

    [OperationContract]
    [WebGet(UriTemplate = "GetStatistics", ResponseFormat = WebMessageFormat.Json)]
    StatisticResponse GetStatistics();

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "ResetStatistics")]
    void ResetStatistics();

    [OperationContract]
    [WebGet(UriTemplate = "GetComPorts", ResponseFormat = WebMessageFormat.Json)]
    List<ComInfo> GetComPorts();

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "Start", ResponseFormat = WebMessageFormat.Json)]
    bool Start();

    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "Stop")]
    void Stop();
  }
}
