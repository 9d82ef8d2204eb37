/*
 * Configuration sent to and returned by the service, split into master settings (TCP port, serial
 * port name, connection kind as text, inactivity timeout) and slave settings (TCP port, response
 * and inactivity timeouts, connection limit); both parts are copied field by field to and from the
 * data layer's ServiceConfig.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class ServiceTORMENEXConfiguration
  {
    [DataMember]
    public MasterConfig MasterConfig { get; set; }

    [DataMember]
    public SlaveConfig SlaveConfig { get; set; }

    [DataMember]
    public bool Configured { get; set; }
  }

  #region Master- Slave Configuration Classes
  [DataContract]
  public class MasterConfig
  {
    [DataMember]
    public int TcpPort { get; set; }

    [DataMember]
    public string ComPortName { get; set; }

    [DataMember]
    public string MasterConnection { get; set; }

    [DataMember]
    public int InactiveTimeOut { get; set; }
  }

  [DataContract]
  public class SlaveConfig
  {
    [DataMember]
    public int TcpPort { get; set; }

    [DataMember]
    public int ResponseTimeOut { get; set; }

    [DataMember]
    public int InactiveTimeOut { get; set; }

    [DataMember]
    public int MaxConn { get; set; }
  }
  #endregion
}
