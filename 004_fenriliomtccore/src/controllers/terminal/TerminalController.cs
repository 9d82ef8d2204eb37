/*
 * Connects this terminal service to a central server over TCP and turns the server's JSON replies
 * into typed events for the application. Initialize loads the configuration and subscribes to the
 * shared ClientController. Start or Connect then opens the connection using that configuration.
 * Requests go out through SendRequest as JSON bytes. Each reply is read twice in
 * ClientController_DataReceived: once to find its RequestType, then again into the matching
 * TermResponse shape, whose payload is raised on one event. Failures in decoding, sending or a
 * subscriber's handler are logged and written to the console in red instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.interfaces;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.client;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.tcp;
using Device = fenrilio.mtc.core.controllers.data.model.Device;
using RequestType = fenrilio.mtc.core.controllers.tcp.enums.RequestType;

namespace fenrilio.mtc.core.controllers.terminal
{
    /// <summary>
    /// Holds the connection state (Client, Connected, State) and the most recent LastRegister
    /// reply, which are shared by the request methods and the callbacks.
    /// </summary>
    public class TerminalController : ITerminalController
    {
        #region EVENTS

        public event Action<List<Person>> RegisterListArrived;
        public event Action<List<Person>> ReportRegisterListArrived;
        public event Action<Person> LastRegisterArrived;
        public event Action<RegTotal> AnyDayStatArrived;
        public event Action<RequestType, List<RegTotal>> AnyWeekStatArrived;
        public event Action<List<Device>> RegisterDevicesListArrived;
        public event Action<bool> QuickPassResultArrived;
        public event Action<bool> ThresHoldChangeResultArrived;
        public event Action ClientConnected;
        public event Action ClientDisconnected;

        #endregion

        #region Properties

        public ClientController ClientController { get; set; }
        public ServiceState State { get; private set; }
        public Configuration Configuration { get; private set; }
        public Person LastRegister { get; private set; }
        public bool Connected { get; private set; }
        public Client Client { get; private set; }

        #endregion

        #region Singleton

        private static TerminalController instance;
        /// <summary>
        /// Created on first access; every later read returns that same object.
        /// </summary>
        public static TerminalController Instance => instance ?? (instance = new TerminalController());

        #endregion

        #region Methods

        /// <summary>
        /// Must run before Start, Connect or SendRequest, because it loads Configuration and
        /// attaches the callbacks that every reply passes through.
        /// </summary>
        public void Initialize()
        {
            Configuration.SetConfiguration();
            // The result of Read replaces the Configuration property; Start reloads it, and
            // Connect uses whatever was loaded last.
            Configuration = Configuration.Read();
            
            // Gives LastRegister a non-null value until the first LastRegister reply replaces it.
            LastRegister = new Person();
            ClientController = ClientController.Instance;
            ClientController.DataSent += ClientController_DataSent;
            ClientController.DataReceived += ClientController_DataReceived;
            ClientController.Connected += ClientController_Connected;
            ClientController.Disconnected += ClientController_Disconnected;
            ClientController.Initialize();
        }

        public void Start()
        {
            // Reloaded here so that configuration changes made after Initialize take effect on
            // each Start.
            Configuration = Configuration.Read();
            Client = ClientController?.Connect(host: Configuration.ServerConfig.Host, 
                                               port: Configuration.TerminalConfig.TcpPort);
            // Connected reflects only whether Connect returned a client. If ClientController is
            // null, Client and Connected end up null and false, yet State still becomes Started.
            Connected = Client != null;
            State = ServiceState.Started;
        }

        /// <summary>
        /// Clearing Client makes later SendRequest calls send nothing until Start, Connect or the
        /// Connected callback sets it again.
        /// </summary>
        public void Stop()
        {
            State = ServiceState.Stopped;
            ClientController?.Disconnect();
            Client = null;
            Connected = false;
        }

        /// <summary>
        /// Same steps as Start without reloading the configuration. Configuration must already be
        /// loaded, since its ServerConfig and TerminalConfig are read directly.
        /// </summary>
        public void Connect()
        {
            Client = ClientController?.Connect(host: Configuration.ServerConfig.Host, 
                                               port: Configuration.TerminalConfig.TcpPort);
            Connected = Client != null;
            State = ServiceState.Started;
        }

        #endregion

        #region CALLBACKS

        private void ClientController_Connected(Client client)
        {
            ConsoleWrite($"Terminal client connected.", ConsoleColor.Yellow);
            // SendRequest checks Client, so replacing it here lets requests flow through the
            // client the controller reports; a reconnection made by the controller on its own
            // marks the terminal connected again.
            Client = client;
            Connected = true;
            ClientConnected?.Invoke();
        }

        private void ClientController_Disconnected(Client client)
        {
            // Only Connected is cleared. Client keeps its value, and SendRequest checks Client
            // rather than Connected.
            Connected = false;
            ConsoleWrite("Terminal client disconnected.", ConsoleColor.Yellow);
            ClientDisconnected?.Invoke();
        }

        private void ClientController_DataSent(Client client, byte[] data)
        {
            ConsoleWrite($"Terminal client data has been sent.", ConsoleColor.Yellow);
        }

        /// <summary>
        /// Handlers are raised inside the try block, so an exception thrown by a subscriber is
        /// caught and logged here like a decoding error.
        /// </summary>
        private void ClientController_DataReceived(Client client, byte[] data)
        {
            try
            {
                var result = Utils.BytesToString(data);
                // The first pass reads only RequestType from the text. The full text is
                // deserialized again below into the shape that type uses.
                var requestType = Utils.JSONToObject<tcp.model.HubSerialized>(result).RequestType;
                
                // A RequestType with no case here is ignored, and no event is raised.
                switch (requestType)
                {
                    case RequestType.ReportRegisterList:
                        var serializeRequestReportList = Utils.JSONToObject<TermResponse<Person>>(result);
                        var regList = serializeRequestReportList.ResultList;
                        ReportRegisterListArrived?.Invoke(regList);
                        break;

                    case RequestType.RegisterList:
                        var serializeRequestList = Utils.JSONToObject<TermResponse<Person>>(result);
                        var resultList = serializeRequestList.ResultList;
                        RegisterListArrived?.Invoke(resultList);
                        break;

                    case RequestType.LastRegister:
                        var serializeRequestRegister = Utils.JSONToObject<TermResponse<Person>>(result);
                        // Single-value replies carry their payload in ResultAsync, while list
                        // replies use ResultList. The value is stored before the event fires, so
                        // subscribers can also read it from LastRegister.
                        LastRegister = serializeRequestRegister.ResultAsync;
                        LastRegisterArrived?.Invoke(LastRegister);
                        break;

                    case RequestType.AnyDayStat:
                        var serializeRequestAnyDay = Utils.JSONToObject<TermResponse<RegTotal>>(result);
                        var regTotalAnyDay = serializeRequestAnyDay.ResultAsync;
                        AnyDayStatArrived?.Invoke(regTotalAnyDay);
                        break;

                    case RequestType.AnyWeekStat:
                        var serializeRequestAnyWeek = Utils.JSONToObject<TermResponse<RegTotal>>(result);
                        var listRegTotalAnyWeek = serializeRequestAnyWeek.ResultList;
                        // The week, month and year variants share one event, so each passes its
                        // own RequestType to let subscribers tell the lists apart.
                        AnyWeekStatArrived?.Invoke(RequestType.AnyWeekStat, listRegTotalAnyWeek);
                        break;

                    case RequestType.AnyWeekStatMonth:
                        var serializeRequestAnyWeekMonth = Utils.JSONToObject<TermResponse<RegTotal>>(result);
                        var listRegTotalAnyWeekMonth = serializeRequestAnyWeekMonth.ResultList;
                        AnyWeekStatArrived?.Invoke(RequestType.AnyWeekStatMonth, listRegTotalAnyWeekMonth);
                        break;

                    case RequestType.AnyWeekStatYear:
                        var serializeRequestAnyWeekYear = Utils.JSONToObject<TermResponse<RegTotal>>(result);
                        var listRegTotalAnyWeekYear = serializeRequestAnyWeekYear.ResultList;
                        AnyWeekStatArrived?.Invoke(RequestType.AnyWeekStatYear, listRegTotalAnyWeekYear);
                        break;

                    case RequestType.DeviceList:
                        var serializeRequestDevice = Utils.JSONToObject<TermResponse<Device>>(result);
                        var list = serializeRequestDevice.ResultList;
                        RegisterDevicesListArrived?.Invoke(list);
                        break;

                    case RequestType.QuickPass:
                        // QuickPass and TempThresHoldSync replies carry a single bool result,
                        // raised on their own events.
                        var resultRequest = Utils.JSONToObject<TermResponse<bool>>(result);
                        var resultValue = resultRequest.ResultAsync;
                        QuickPassResultArrived?.Invoke(resultValue);
                        break;

                    case RequestType.TempThresHoldSync:
                        var resultRequestThresHoldChange = Utils.JSONToObject<TermResponse<bool>>(result);
                        var resultValueThresHoldChange = resultRequestThresHoldChange.ResultAsync;
                        ThresHoldChangeResultArrived?.Invoke(resultValueThresHoldChange);
                        break;
                }
            }
            catch (Exception exception)
            {
                Log.WriteIfExists("Error: TerminalController. ClientController_DataReceived. ", exception);
                ConsoleWrite($"Error: Terminal client data received deserialize process.", ConsoleColor.Red);
            }
        }

        #endregion

        #region REQUESTS

        /// <summary>
        /// Path: request object to JSON text, then to bytes, then ClientController.SendData. When
        /// Client is null nothing is sent and no error is reported.
        /// </summary>
        public void SendRequest(TermRequest request)
        {
            try
            {
                if (Client != null)
                {
                    // A serialization or send failure is caught below, so callers never see an
                    // exception from this method.
                    var serializeRequest = Utils.ObjectToJSON(request);
                    var bytes = Utils.StringToBytes(serializeRequest);
                    ClientController?.SendData(bytes);
                }
            }
            catch (Exception exception)
            {
                Log.WriteIfExists("Error: TerminalController. SendRequest. ", exception);
                ConsoleWrite($"Error: Terminal client send request serialize process.", ConsoleColor.Red);
            }
        }
        
        /// <summary>
        /// Generic form of SendRequest for requests that carry a typed parameter. It follows the
        /// same serialize, convert and send steps and has the same null-Client behaviour.
        /// </summary>
        public void SendRequest<T>(TermRequestParametrized<T> request)
        {
            try
            {
                if (Client != null)
                {
                    var serializeRequest = Utils.ObjectToJSON(request);
                    var bytes = Utils.StringToBytes(serializeRequest);
                    ClientController?.SendData(bytes);
                }
            }
            catch (Exception exception)
            {
                Log.WriteIfExists("Error: TerminalController. SendResponse. ", exception);
                ConsoleWrite($"Error: Terminal client send request serialize process.", ConsoleColor.Red);
            }
        }

        #endregion
        
        /// <summary>
        /// Prefixes the message with a local timestamp in day/month/year hour:minute:second form.
        /// It saves the current console colour and restores it afterwards, so later console output
        /// keeps its previous colour.
        /// </summary>
        private void ConsoleWrite(string message, ConsoleColor color = ConsoleColor.Yellow)
        {
            var colorActual = System.Console.ForegroundColor;
            System.Console.ForegroundColor = color;
            System.Console.WriteLine($" Mtc Terminal Service {DateTime.Now:dd/MM/yyyy HH:mm:ss} -> " + message);
            System.Console.ForegroundColor = colorActual;
        }
    }
}
