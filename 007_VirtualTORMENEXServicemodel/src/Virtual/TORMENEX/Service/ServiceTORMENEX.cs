/*
 * Backs the service contract's operations: each call parses its JSON argument into a model class,
 * hands it to the shared TORMENEXService singleton or to a DataController made per instance, and
 * maps the results back to model classes. Operations that change activation or configuration stop
 * the running service, do their work, then call Initialize before Start to bring it back. Logins
 * live in a static dictionary keyed by the caller's IP address and guarded by a lock, so Login,
 * Logout and GetLoginUser on different instances see the same entries. Passwords are stored as
 * salted PBKDF2 hashes written by HashPassword and checked by VerifyPassword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using Fenrilio.Virtual.TORMENEX;
using Fenrilio.Virtual.TORMENEX.controllers.data;
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.enums;
using Fenrilio.Virtual.TORMENEX.monitor;
using Fenrilio.Virtual.TORMENEX.tcp.enums;

using Virtual.TORMENEX.Service.model;

using WindowsFirewallHelper;

namespace Virtual.TORMENEX.Service
{
  public class ServiceTORMENEX : IServiceTORMENEX
  {
    /// <summary>
    /// Database access for this instance; each ServiceTORMENEX builds its own in the constructor,
    /// unlike the TORMENEXService singleton, which every instance shares.
    /// </summary>
    protected DataController datacontroller;
    // Each client's login, by the client's IP address: a new instance serves each call, and the web API's callers
    // (curl, browsers) send nothing else that stays the same from one call to the next.
    private static Dictionary<string, LoginUser> loginUsers = new Dictionary<string, LoginUser>();
    // PBKDF2 (SHA-256) iterations of a new password hash; each stored hash carries its own count.
    private const int PASSWORD_ITERATIONS = 100000;

    public ServiceTORMENEX()
    {
      datacontroller = new DataController();
    }

    /// <summary>
    /// Stops the service, passes the code and product key from the JSON to
    /// TORMENEXService.Activate, then brings the service back whatever the outcome; the returned
    /// bool is Activate's result, not whether the restart worked.
    /// </summary>
    public bool Activate(string json)
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      tormenexService.Stop();
      // Stop() only acts if the service still reports Started after the direct Stop call above.
      Stop();
      Thread.Sleep(2000);

      ActivationInfo info = JSONToObject<ActivationInfo>(json);
      bool result = tormenexService.Activate(info.ActCode, info.ProdKey);

      Thread.Sleep(1000);

      // Initialize comes before Start because stopping detaches the controllers' handlers; Start()
      // below then re-initializes only if the service still reports Stopped.
      tormenexService.Initialize();
      tormenexService.Start();
      Start();

      return result;
    }

    /// <summary>
    /// Reads the singleton's current activation code and activation state; nothing is changed.
    /// </summary>
    public ActCodeInfo GetActivationCode()
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      string code = tormenexService.ActivationCode;
      return new ActCodeInfo
      {
        ActCode = code,
        Activated = tormenexService.Activated
      };
    }

    /// <summary>
    /// When the service is not activated, nothing is saved or restarted and the parsed JSON comes
    /// back as sent, with Configured as the client gave it (false when absent).
    /// </summary>
    public ServiceTORMENEXConfiguration SetServiceConfiguration(string json)
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      ServiceTORMENEXConfiguration serviceTORMENEXConfiguration = JSONToObject<ServiceTORMENEXConfiguration>(json);

      if (tormenexService.Activated)
      {
        tormenexService.Stop();
        Stop();
        Thread.Sleep(2000);

        serviceTORMENEXConfiguration = JSONToObject<ServiceTORMENEXConfiguration>(json);

        // MasterConfig and SlaveConfig must both be present in the JSON, or the mapping throws.
        // Because of the &&, firewall rules are changed only after the configuration is saved; a
        // failure in either step sets Configured to false, and the service is restarted either
        // way.
        ServiceConfig serviceConfiguration = MapServiceConfiguration(serviceTORMENEXConfiguration);

        //START SAVE SERVICE CONFIGURATION DATA - FIREWALL RULES
        if (datacontroller.AddServiceConfig(serviceConfiguration) && ManageFireWallRules(serviceConfiguration))
        {
          Console.WriteLine("La configuración del servicio se guardó correctamente.");
          serviceTORMENEXConfiguration.Configured = true;
        }
        else
        {
          Console.WriteLine("Error: La configuración del servicio no guardó correctamente.");
          serviceTORMENEXConfiguration.Configured = false;
        } //END

        Thread.Sleep(1000);

        tormenexService.Initialize();
        tormenexService.Start();
        Start();
      }

      return serviceTORMENEXConfiguration;
    }

    /// <summary>
    /// Reads the stored configuration from the singleton; the mapping sets Configured to true
    /// whatever was stored.
    /// </summary>
    public ServiceTORMENEXConfiguration GetServiceConfiguration()
    {
      //Obtener los datos del archivo de configuración.
      ServiceConfig serviceConfiguration = TORMENEXService.Instance.GetServiceConfiguration();

      return MapServiceConfiguration(serviceConfiguration);
    }

    /// <summary>
    /// Copies the master link's current values from the singleton into a response.
    /// </summary>
    public MasterStateInfo GetMasterState()
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      string serialCom = tormenexService.MasterSerialCom;
      int tcpPort = tormenexService.MasterTcpPort;
      bool active = tormenexService.MasterActive;
      string lastConnection = tormenexService.MasterDate;
      return new MasterStateInfo
      {
        SerialCom = serialCom,
        TcpPort = tcpPort,
        LastConnection = lastConnection,
        Active = active
      };
    }

    /// <summary>
    /// The counts come from the running service and the list from the database, with each slave
    /// connection copied field by field; an empty database gives an empty list with the counts
    /// still filled in.
    /// </summary>
    public HistoricResponse GetHistoricConnectionList()
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      int activeConnections = tormenexService.SlaveActiveConnections;
      int transmitConnections = tormenexService.SlaveTransmitConnections;
      HistoricResponse response = new HistoricResponse();
      List<HistoricConnection> list = new List<HistoricConnection>();

      //Obtener los datos del historico de conexiones almacenado en la base de datos.

      foreach (SlaveConnection slaveConnection in datacontroller.GetSlaveConnections())
      {
        HistoricConnection conn = new HistoricConnection();
        conn.SlaveId = slaveConnection.SlaveId;
        conn.Description = slaveConnection.Description;
        conn.IpAddress = slaveConnection.IpAddress;
        conn.ConnectionDate = slaveConnection.ConnectionDate;
        conn.LastConnectionDate = slaveConnection.LastConnectionDate;
        conn.Comment = slaveConnection.Comment;
        list.Add(conn);
      }

      response.HistoricList = list;
      response.TransmitConnections = transmitConnections;
      response.ActiveConnections = activeConnections;

      return response;
    }

    /// <summary>
    /// Passes Number, Description and Active from the JSON to AddSlave; its result is logged to the
    /// console and returned unchanged.
    /// </summary>
    public bool AddSlaveInfo(string json)
    {
      model.SlaveInfo slaveInfo = JSONToObject<model.SlaveInfo>(json);

      //Guardar los datos del esclavo recibidos en la base de datos.
      bool result = datacontroller.AddSlave(slaveInfo.Number, slaveInfo.Description, slaveInfo.Active);

      if (result)
      {
        Console.WriteLine("La información del esclavo se guardó correctamente.");
        return result;
      }

      Console.WriteLine("Error: La información del esclavo no se guardó correctamente.");
      return result;
    }

    /// <summary>
    /// Same pattern as AddSlaveInfo, but through UpdateSlave.
    /// </summary>
    public bool UpdateSlaveInfo(string json)
    {
      model.SlaveInfo slaveInfo = JSONToObject<model.SlaveInfo>(json);

      //Actualizar los datos del esclavo recibidos en la base de datos.
      bool result = datacontroller.UpdateSlave(slaveInfo.Number, slaveInfo.Description, slaveInfo.Active);

      if (result)
      {
        Console.WriteLine("La información del esclavo se actualizó correctamente.");
        return result;
      }

      Console.WriteLine("Error: La información del esclavo no se actualizó correctamente.");
      return result;

    }

    public bool DeleteSlaveInfo(string id)
    {
      bool result = true;

      // Int32.Parse throws on text that is not a whole number, e.g. "abc" or "", and the catch
      // turns that, like any exception from DeleteSlave, into false with the message logged.
      try
      {
        //Eliminar los datos del esclavo de la base de datos.
        result = datacontroller.DeleteSlave(Int32.Parse(id));
        if (result)
        {
          Console.WriteLine("La información del esclavo se eliminó correctamente.");
        }
        else
        {
          Console.WriteLine("Error: La información del esclavo no se eliminó del sistema.");
        }
      }
      catch (Exception e)
      {
        result = false;
        Console.WriteLine("Error: La información del esclavo no se eliminó del sistema."+ Environment.NewLine + "Detalle: " + e.Message);
      }

      return result;
    }

    //db
    public List<model.SlaveInfo> GetSlaveInfoList()
    {
      // Converts each database slave to the model class of the same name, so callers get only
      // Number, Description and Active.
      List<model.SlaveInfo> slaveInfoList = new List<model.SlaveInfo>();

      //Obtener la lista de esclavos almacenada en la base de datos.
      foreach (Fenrilio.Virtual.TORMENEX.controllers.data.model.SlaveInfo slave in datacontroller.GetSlaves())
      {
        model.SlaveInfo slaveInfo = new model.SlaveInfo();
        slaveInfo.Number = slave.Number;
        slaveInfo.Description = slave.Description;
        slaveInfo.Active = slave.Active;
        slaveInfoList.Add(slaveInfo);
      }

      return slaveInfoList;
    }

    /// <summary>
    /// The password is hashed before storage, with a missing one hashed as the empty string; the
    /// int role is cast straight to UserRole, and that cast accepts any number.
    /// </summary>
    public bool AddUser(string json)
    {
      User user = JSONToObject<User>(json);

      //Guardar en la base de datos.
      bool result = datacontroller.AddUser(user.Name, HashPassword(user.Password ?? ""), (UserRole)user.Role);

      if(result)
      {
        Console.WriteLine("La usuario se guardó correctamente.");
        return result;
      }

      Console.WriteLine("Error: El usuario no se guardó correctamente.");
      return result;

    }

    /// <summary>
    /// Changes only the role: the stored password hash read through GetUser is written back
    /// unchanged.
    /// </summary>
    public bool UpdateUser(string json)
    {
      model.UserInfo user = JSONToObject<model.UserInfo>(json);

      //Consultas el usuario en la base de datos
      Fenrilio.Virtual.TORMENEX.controllers.data.model.UserInfo userInfo = datacontroller.GetUser(user.Name);
      
      // Role names match case-sensitively; any other text, e.g. "operator" or "Admin", leaves
      // None. GetUserList writes roles with the enum's ToString, so the names it gives round-trip
      // here.
      UserRole userRole = UserRole.None;
      switch (user.Role)
      {
        case "Administrator":
          userRole = UserRole.Administrator;
          break;
        case "Operator":
          userRole = UserRole.Operator;
          break;
      }

      //Actualizar en la base de datos.
      bool result = datacontroller.UpdateUser(user.Name, userInfo.Password, userRole);

      if (result)
      {
        Console.WriteLine("El usuario se actualizó correctamente.");
        return result;
      }

      Console.WriteLine("Error: El usuario no se actualizó correctamente.");
      return result;
    }

    /// <summary>
    /// Any exception from DeleteUser is caught and reported as false, so callers only ever get the
    /// bool.
    /// </summary>
    public bool DeleteUser(string name)
    {
      bool result = true;

      try
      {
        //Eliminar usuario de la base de datos.
        result = datacontroller.DeleteUser(name);
        if (result)
        {
          Console.WriteLine("El usuario se eliminó correctamente.");
        }
        else
        {
          Console.WriteLine("Error: El usuario no se eliminó del sistema.");
        }
      }
      catch (Exception e)
      {
        result = false;
        Console.WriteLine("Error: El usuario no se eliminó del sistema." + Environment.NewLine + "Detalle: " + e.Message);
      }

      return result;
    }

    //db
    public List<model.UserInfo> GetUserList()
    {
      // Each role goes out as its enum name, the form that UpdateUser's switch reads back;
      // passwords are left out.
      List<model.UserInfo> userInfoList = new List<model.UserInfo>();
      //Obtener la lista de usuarios almacenada en la base de datos.
      foreach (Fenrilio.Virtual.TORMENEX.controllers.data.model.UserInfo user in datacontroller.GetUsers())
      {
        model.UserInfo userInfo = new model.UserInfo();
        userInfo.Name = user.UserName;
        userInfo.Role = user.Role.ToString();
        userInfoList.Add(userInfo);
      }
      return userInfoList;
    }

    /// <summary>
    /// Authenticates only when the stored name equals the given one exactly and the password
    /// matches the stored hash; the name test runs first, so a mismatch skips hashing.
    /// </summary>
    public LoginUser Login(string json)
    {
      LoginInfo loginInfo = JSONToObject<LoginInfo>(json);

      LoginUser loginUserAuth = new LoginUser();

      //Consultar datos del usuario.
      Fenrilio.Virtual.TORMENEX.controllers.data.model.UserInfo user = datacontroller.GetUser(loginInfo.Name);

      if(loginInfo.Name == user.UserName && VerifyPassword(loginInfo.Password, user.Password))
      {
        loginUserAuth.Name = user.UserName;
        loginUserAuth.Role = (int)user.Role;
        loginUserAuth.Authenticated = true;
      }

      // Failed logins are stored too, so a wrong password from an address replaces an earlier
      // successful login from that address with an unauthenticated one.
      lock (loginUsers)
        loginUsers[ClientAddress()] = loginUserAuth;

      return loginUserAuth;

    }

    /// <summary>
    /// Removing an address with no login does nothing; all clients seen under the same address are
    /// logged out together.
    /// </summary>
    public void Logout()
    {
      lock (loginUsers)
        loginUsers.Remove(ClientAddress());
    }

    /// <summary>
    /// A client with no entry gets a new LoginUser: empty name, role None, not authenticated.
    /// </summary>
    public LoginUser GetLoginUser()
    {
      lock (loginUsers)
        return loginUsers.TryGetValue(ClientAddress(), out LoginUser loginUser) ? loginUser : new LoginUser();
    }

    /// <summary>
    /// "A" and "H" choose ASCII or hex; any other value, including null, keeps ASCII.
    /// </summary>
    public List<TrafficResponse> GetLastTrafficList(string format)
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;

      TrafficFormat trafficFormat = TrafficFormat.Ascii;
      switch (format)
      {
        case "A":
          trafficFormat = TrafficFormat.Ascii;
          break;
        case "H":
          trafficFormat = TrafficFormat.Hexa;
          break;
      }

      return MapTrafficResponse(tormenexService.GetLastTrafficList(trafficFormat), tormenexService);
    }

    /// <summary>
    /// Copies the singleton's five counters into a new response at the time of the call.
    /// </summary>
    public StatisticResponse GetStatistics()
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;

      return new StatisticResponse
      {
        MasterFrameReceived = tormenexService.MasterFrameReceived,
        MasterFrameSended = tormenexService.MasterFrameSended,
        MasterReqTimeOut = tormenexService.MasterReqTimeOut,
        AbsentSlave = tormenexService.AbsentSlave,
        DuplicatedSlave = tormenexService.DuplicatedSlave
      };

    }

    public void ResetStatistics()
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      tormenexService.ResetStatistics();
    }

    /// <summary>
    /// Lists the machine's serial ports and marks the one the master uses; a port named "COMM" is
    /// left out. E.g. ports COM1 and COM3 with the master on COM3 give COM1 (Master false) and COM3
    /// (Master true).
    /// </summary>
    public List<ComInfo> GetComPorts()
    {
      List<ComInfo> comInfoList = new List<ComInfo>();
      string masterCom = TORMENEXService.Instance.MasterSerialCom;
      string[] COMPorts = System.IO.Ports.SerialPort.GetPortNames();

      for (int i = 0; i < COMPorts.Length; i++)
      {
        ComInfo comInfo = new ComInfo();
        comInfo.PortName = COMPorts[i];
        comInfo.Master = comInfo.PortName.Equals(masterCom);

        if(!comInfo.PortName.Equals("COMM"))
        {
          comInfoList.Add(comInfo);
        }
      }

      return comInfoList;
    }

    /// <summary>
    /// Initializes and starts the service only from Stopped; in any other state it leaves the
    /// service alone, then reports whether it is Started now.
    /// </summary>
    public bool Start()
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      if (tormenexService.State == ServerState.Stopped)
      {
        // Stop detached the controllers' handlers: set the service up again, as Activate does.
        tormenexService.Initialize();
        tormenexService.Start();
      }

      return tormenexService.State == ServerState.Started;
    }

    /// <summary>
    /// Stops only a service in the Started state, so calling it twice, or on a stopped service,
    /// does nothing.
    /// </summary>
    public void Stop()
    {
      TORMENEXService tormenexService = TORMENEXService.Instance;
      if (tormenexService.State == ServerState.Started)
      {
        tormenexService.Stop();
      }
    }

    /// <summary>
    /// Copies the model configuration into the data layer's ServiceConfig field by field;
    /// Configured has no place there and is dropped.
    /// </summary>
    private ServiceConfig MapServiceConfiguration(ServiceTORMENEXConfiguration configuration)
    {
      return new ServiceConfig()
      {
        MasterConfig = new Fenrilio.Virtual.TORMENEX.controllers.data.model.MasterConfig()
        {
          ComPortName = configuration.MasterConfig.ComPortName,
          TcpPort = configuration.MasterConfig.TcpPort,
          MasterConnection = configuration.MasterConfig.MasterConnection,
          InactiveTimeOut = configuration.MasterConfig.InactiveTimeOut
        },
        SlaveConfig = new Fenrilio.Virtual.TORMENEX.controllers.data.model.SlaveConfig()
        {
          TcpPort = configuration.SlaveConfig.TcpPort,
          ResponseTimeOut = configuration.SlaveConfig.ResponseTimeOut,
          InactiveTimeOut = configuration.SlaveConfig.InactiveTimeOut,
          MaxConn = configuration.SlaveConfig.MaxConn
        }
      };
    }

    /// <summary>
    /// The reverse mapping, which always sets Configured to true.
    /// </summary>
    private ServiceTORMENEXConfiguration MapServiceConfiguration(ServiceConfig configuration)
    {
      return new ServiceTORMENEXConfiguration()
      {
        MasterConfig = new model.MasterConfig()
        {
          ComPortName = configuration.MasterConfig.ComPortName,
          TcpPort = configuration.MasterConfig.TcpPort,
          MasterConnection = configuration.MasterConfig.MasterConnection,
          InactiveTimeOut = configuration.MasterConfig.InactiveTimeOut
        },
        SlaveConfig = new model.SlaveConfig()
        {
          TcpPort = configuration.SlaveConfig.TcpPort,
          ResponseTimeOut = configuration.SlaveConfig.ResponseTimeOut,
          InactiveTimeOut = configuration.SlaveConfig.InactiveTimeOut,
          MaxConn = configuration.SlaveConfig.MaxConn
        },
        Configured = true
      };
    }

    /// <summary>
    /// Builds one response per traffic entry. MasterCommInfo is the entry's master IP for a TCP
    /// master, the service's serial port name for a serial master, and empty for any other
    /// connection type; request and response states go out as their ToString text.
    /// </summary>
    private List<TrafficResponse> MapTrafficResponse(List<Traffic> list, TORMENEXService service)
    {
      List<TrafficResponse> trafficResponseList = new List<TrafficResponse>();

      foreach (Traffic traffic in list)
      {
        string masterCommInfo = "";
        switch (service.MasterConnectionType)
        {
          case MasterConnection.Tcp:
            masterCommInfo = traffic.MasterIP;
            break;
          case MasterConnection.Serial:
            masterCommInfo = service.MasterSerialCom;
            break;
        }

        trafficResponseList.Add(new TrafficResponse
        {
          MasterCommInfo = masterCommInfo,
          MasterFrame = traffic.MasterFrame,
          MasterDate = traffic.MasterDate,
          SlaveCommInfo = traffic.SlaveIP,
          SlaveFrame = traffic.SlaveFrame,
          SlaveDate = traffic.SlaveDate,
          RequestState = traffic.RequestState.ToString(),
          ResponseState = traffic.ResponseState.ToString()
        });
      }

      return trafficResponseList;
    }

    //Privados
    private bool ManageFireWallRules(ServiceConfig serviceConfiguration)
    {
      // Returns true without touching any rule when the firewall service is not running. A port
      // outside 0–65535, e.g. 70000, makes Convert.ToUInt16 throw OverflowException, and the catch
      // turns that into false before any rule changes.
      try
      {
        UInt16 masterPort = Convert.ToUInt16(serviceConfiguration.MasterConfig.TcpPort);
        UInt16 slavePort = Convert.ToUInt16(serviceConfiguration.SlaveConfig.TcpPort);

        if (FirewallManager.IsServiceRunning)
        {
          //Eliminar las reglas anteriores.
          IFirewallRule rule = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "VRGI MASTER");
          // SingleOrDefault throws when two rules share the name, which ends in false. Each old
          // rule is removed before its replacement is added, so repeated saves replace the rule
          // rather than adding another.
          if (rule != null)
            FirewallManager.Instance.Rules.Remove(rule);

          //Crear las reglas para permitir las comunicaciones de los puertos TCP configurados

          //Puerto del Master
          IFirewallRule portRule = FirewallManager.Instance.CreatePortRule(
              FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
              "VRGI MASTER", FirewallAction.Allow, masterPort, FirewallProtocol.TCP);
          FirewallManager.Instance.Rules.Add(portRule);

          // The master rule has already been replaced by this point, so a failure on the slave
          // rule returns false with the master's new rule left in place.
          rule = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "VRGI SLAVES");
          if (rule != null)
            FirewallManager.Instance.Rules.Remove(rule);

          //Puerto de los esclavos.
          portRule = FirewallManager.Instance.CreatePortRule(
              FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
              "VRGI SLAVES", FirewallAction.Allow, slavePort, FirewallProtocol.TCP);
          FirewallManager.Instance.Rules.Add(portRule);
        }
        return true;
      }
      catch (WindowsFirewallHelper.Exceptions.FirewallWASInvalidProtocolException)
      {
        // Both WindowsFirewallHelper exceptions and any other exception end in false, which makes
        // the caller mark the configuration as not configured.
        return false;
      }
      catch (WindowsFirewallHelper.Exceptions.FirewallWASNotSupportedException)
      {
        return false;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// The IP address of the client of the current call.
    /// </summary>
    private static string ClientAddress()
    {
      object endpoint;
      if (OperationContext.Current.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out endpoint))
        return ((RemoteEndpointMessageProperty)endpoint).Address;

      // Mono's WCF gives that property to POST and PUT requests alone; its request context (internal) holds the
      // client's address of every request.
      object info = OperationContext.Current.RequestContext;
      // Each step reads a property by name, public or not; if the context or any property is
      // missing, ?. yields null and the method returns "", so all such clients share one login
      // entry.
      foreach (string name in new[] { "Context", "Request", "ClientIPAddress" })
        info = info?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(info);
      return info as string ?? "";
    }

    /// <summary>
    /// A password as it is stored: "iterations:salt:hash", PBKDF2 with SHA-256 and a random salt (Base64).
    /// </summary>
    private static string HashPassword(string password)
    {
      // A fresh random 16-byte salt on each call gives different stored text for the same
      // password.
      byte[] salt = new byte[16];
      using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        random.GetBytes(salt);
      // The result reads "100000:", then 24 Base64 characters of salt, a colon, and 44 Base64
      // characters of the 32-byte hash.
      using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, PASSWORD_ITERATIONS, HashAlgorithmName.SHA256))
        return PASSWORD_ITERATIONS + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(32));
    }

    /// <summary>
    /// Whether password gives the stored hash (false for a missing password or a stored value in another form).
    /// </summary>
    private static bool VerifyPassword(string password, string stored)
    {
      // A stored value without exactly two colons fails; a part that is not Base64, or a count
      // that is not a number, makes FromBase64String or Int32.Parse throw FormatException out of
      // this method.
      string[] parts = stored.Split(':');
      if (password == null || parts.Length != 3)
        return false;

      byte[] hash = Convert.FromBase64String(parts[2]);
      // The salt and iteration count come from the stored text, so hashes made with another
      // iteration count still verify.
      using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, Convert.FromBase64String(parts[1]), Int32.Parse(parts[0]), HashAlgorithmName.SHA256))
      {
        byte[] given = pbkdf2.GetBytes(hash.Length);
        // Every byte is compared and the differences ORed together, so the loop does not stop at
        // the first mismatching byte.
        int difference = 0;
        for (int i = 0; i < hash.Length; i++)
          difference |= given[i] ^ hash[i];
        return difference == 0;
      }
    }

    /// <summary>
    /// Reads the JSON as UTF-8 with DataContractJsonSerializer, which does not run the class's
    /// constructor, so members absent from the JSON stay null, 0 or false rather than taking
    /// constructor defaults; malformed JSON throws out of this method.
    /// </summary>
    private T JSONToObject<T>(string json)
    {
      MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));

      T result = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);

      stream.Close();

      return result;
    }
  }
}
