/*
 * Runs the hub side of a TCP link with terminal devices. The connect, disconnect and inactivity
 * handlers keep ClientDevices in step with the server's connections. Incoming frames are JSON.
 * They are parsed once to read RequestType, then parsed again into the matching model, and each
 * kind is handed to its own worker thread. Those workers write registers, assistance records or
 * device limits through DataController and answer only the client that asked. Sync requests from
 * the terminal server are sent to every connected client. The RTC broadcast is limited by the
 * shared rtcSynchronized flag to once per even clock hour.
 */
using System;
using System.Collections.Generic;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.tcp;
using fenrilio.mtc.core.tcp.interfaces;
using fenrilio.mtc.core.service.client;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.service.enums;
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.controllers.tcp.server;
using fenrilio.mtc.core.controllers.tcp.interfaces;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.service.client.model;
using fenrilio.mtc.core.controllers.tcp.model;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using System.Threading;
using System.ServiceProcess;
using System.Globalization;
using System.Linq;

namespace fenrilio.mtc.core.service.hub
{
    /// <summary>
    /// Holds the shared client list, the server references and the request handlers that a concrete
    /// hub wires to its server events.
    /// </summary>
    public class MtcHubBase : LocalStatusMonitor
    {
        /// <summary>
        /// Arguments are the raw frame, the sender's ID, IP and port, and the model parsed from the
        /// frame. It is raised on the receiving thread while the spawned worker may still be
        /// running.
        /// </summary>
        public event Action<byte[], Guid, string, int, IHubSerialized> DataReceived;
        /// <summary>
        /// Both connection events pass the client ID and the size of ClientDevices after the add or
        /// remove.
        /// </summary>
        public event Action<Guid, int> ClientConnected;
        public event Action<Guid, int> ClientDisconnected;


        /// <summary>
        /// Shared by the connection callbacks and every worker thread, so loops over it use a
        /// ToList copy. The copy keeps an Add or Remove made during a send from breaking the
        /// enumerator.
        /// </summary>
        public List<Client> ClientDevices { get; protected set; }
        public MstReqState Activity { get; protected set; }
        public ServiceState State { get; protected set; }
        public Configuration Configuration {  get { return configuration; } }

        protected static MtcHub instance;
        protected Configuration configuration;
        protected IServer server;
        protected TerminalServerController terminalServer;
        /// <summary>
        /// Set when an RTC broadcast has gone out in the current even hour and cleared by
        /// checkDeviceDate in an odd hour. It lets each even hour send at most one broadcast.
        /// </summary>
        protected bool rtcSynchronized;

        protected void Server_ClientRequestTimeOut(Client client)
        {

        }

        /// <summary>
        /// Drops a client whose inactivity timer expired. Any exception is logged, so a failure
        /// here does not propagate into the server's timer path.
        /// </summary>
        protected void Server_ClientInactive(Client client)
        {
            try
            {
                // The null check is needed because client.ID is read for logging and for the
                // event.
                if (client != null)
                {
                    ConsoleWrite(string.Format("Device client ({0}) inactive time out.", client.ID), ConsoleColor.Yellow);
                    // The record is found by ID rather than by reference. If no entry matches,
                    // Find returns null, and List.Remove(null) returns false without throwing, but
                    // the event is still raised with the unchanged count.
                    Client record = ClientDevices.Find(c => c.ID.Equals(client.ID));
                    ClientDevices.Remove(record);
                    ConsoleWrite("Total: " + ClientDevices.Count.ToString(), ConsoleColor.Yellow);
                    ClientDisconnected?.Invoke(client.ID, ClientDevices.Count);
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcHubBase. Server_ClientInactive: ", e);
            }
        }

        /// <summary>
        /// Same removal as the inactivity handler, but without the null check or the try/catch, so
        /// a null client or a failing subscriber throws into the caller.
        /// </summary>
        protected void Server_ClientDisconnected(Client client)
        {
            ConsoleWrite(string.Format("Device client ({0}) disconnected.", client.ID), ConsoleColor.Yellow);
            Client record = ClientDevices.Find(c => c.ID.Equals(client.ID));
            ClientDevices.Remove(record);
            ConsoleWrite("Total: " + ClientDevices.Count.ToString(), ConsoleColor.Yellow);
            ClientDisconnected?.Invoke(client.ID, ClientDevices.Count);
        }

        protected void Server_ClientDataSent(Client client, byte[] data)
        {
            ConsoleWrite("Data sent: " + data.Length.ToString() + " bytes.", ConsoleColor.Yellow);          
        }

        /// <summary>
        /// Decodes one frame and routes it by RequestType. Command responses, device list requests,
        /// quick passes and threshold changes each start a new thread with a parsed payload. Any
        /// other RequestType value is ignored without a reply.
        /// </summary>
        protected void Server_ClientDataReceived(Client client, byte[] data)
        {
            try
            {
                // The JSON is parsed first as HubSerialized only to read the discriminator; each
                // branch then parses the same text again into its concrete type.
                string json = Utils.BytesToString(data);
                HubSerialized hubData = Utils.JSONToObject<HubSerialized>(json);
                // These are separate ifs rather than else-ifs. Because RequestType holds one
                // value, at most one branch runs for a frame.
                if (hubData.RequestType == RequestType.Command)
                {
                    Response response = Utils.JSONToObject<Response>(json);
                    ConsoleWrite(string.Format("Data received from device client ({0})", client.ID), ConsoleColor.Green);
                    ConsoleWrite("Response -> " + response.ToString(), ConsoleColor.Green);
                    // Work that touches the database runs on a fresh thread so the receive
                    // callback returns at once. Ordering among Command frames is kept only by
                    // responseMutex inside the worker.
                    Thread thrResponse = new Thread(ProcessResponseTh);
                    thrResponse.Start(response);
                    // Subscribers get the parsed Response, so they can read the fields without
                    // parsing the JSON again.
                    DataReceived?.Invoke(data, client.ID, client.IP, client.Port, response);
                }
                // A device list request is answered only to its sender. The sender's ID is written
                // into the request so the worker can find the client again.
                if (hubData.RequestType == RequestType.DeviceList)
                {
                    ClientRequest clientReq = Utils.JSONToObject<ClientRequest>(json);
                    // The ID is stored as a string, and ProcessClientRequestTh compares it with
                    // c.ID.ToString(). Both sides must use the same Guid text format.
                    clientReq.ClienId = client.ID.ToString();
                    ConsoleWrite(string.Format("Data received from device client ({0})", client.ID), ConsoleColor.Green);
                    ConsoleWrite("Response -> " + clientReq.ToString(), ConsoleColor.Green);
                    Thread thrClientReq = new Thread(ProcessClientRequestTh);
                    thrClientReq.Start(clientReq);
                    DataReceived?.Invoke(data, client.ID, client.IP, client.Port, clientReq);
                }
                // A quick pass is an entry with no card. The worker gets only the inner
                // QuickPassInfo, while subscribers get the whole TermResponse wrapper.
                if (hubData.RequestType == RequestType.QuickPass)
                {
                    TermResponse<QuickPassInfo> quickPassData = Utils.JSONToObject<TermResponse<QuickPassInfo>>(json);
                    // ResultAsync is the single-value payload field of TermResponse; ResultList is
                    // used for list payloads such as the staff sync.
                    QuickPassInfo info = quickPassData.ResultAsync;
                    ConsoleWrite(string.Format("Data received from device client ({0})", client.ID), ConsoleColor.Green);
                    ConsoleWrite("Response -> " + quickPassData.ToString(), ConsoleColor.Green);
                    Thread thrResponse = new Thread(ProcessQuickPassResponseTh);
                    thrResponse.Start(info);
                    DataReceived?.Invoke(data, client.ID, client.IP, client.Port, quickPassData);
                }
                // A threshold change sent by a device follows the same pattern: the worker gets
                // ThresholdInfo, and subscribers get the wrapper.
                if (hubData.RequestType == RequestType.TempThresHoldSync)
                {
                    TermResponse<ThresholdInfo> TempThresholdData = Utils.JSONToObject<TermResponse<ThresholdInfo>>(json);
                    ThresholdInfo info = TempThresholdData.ResultAsync;
                    ConsoleWrite(string.Format("Data received from device client ({0})", client.ID), ConsoleColor.Green);
                    ConsoleWrite("Response -> " + TempThresholdData.ToString(), ConsoleColor.Green);
                    Thread thrResponse = new Thread(ProcessThresholdChangeResponseTh);
                    thrResponse.Start(info);
                    DataReceived?.Invoke(data, client.ID, client.IP, client.Port, TempThresholdData);
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists(string.Format("Error: MtcHubBase. Server_ClienDataReceived. FRAME: {0}", Utils.BytesToString(data)), e);
                ConsoleWrite("Error: Device client data received. Data: " + Utils.BytesToString(data), ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Adds the client before raising the event, so the count passed on already includes the
        /// new connection.
        /// </summary>
        protected void Server_ClientConnected(Client client)
        {
            ClientDevices.Add(client);
            ConsoleWrite(string.Format("Device client ({0}) connected.", client.ID), ConsoleColor.Yellow);
            ConsoleWrite("Total: " + ClientDevices.Count.ToString(), ConsoleColor.Yellow);
            ClientConnected?.Invoke(client.ID, ClientDevices.Count);
        }

        protected void Server_ServerError(string message)
        {

        }

        /// <summary>
        /// Mirrors the server's state into State so callers can read it without holding a reference
        /// to the server.
        /// </summary>
        protected void Server_StateChanged(ServiceState state)
        {
            State = state;
        }

        /// <summary>
        /// Sends a sync message built by the hub to every connected client. The message depends on
        /// requestType: StaffSync, RtcSync or DeviceSync. Other values send nothing.
        /// </summary>
        protected void TerminalServer_RequestSent(RequestType requestType)
        {
            // StaffSync sends every user Id from GetUserList as a list of card numbers, sorted
            // ascending. The same list goes to each client.
            if (requestType.Equals(RequestType.StaffSync))
            {
                DataController dataController = new DataController();
                List<PersonInfo> users = dataController.GetUserList();
                List<long> cardList = new List<long>();
                users.ForEach(u => { cardList.Add(u.Id); });
                // Ascending order is produced here, so the sent list is sorted whatever order
                // GetUserList returns. For example, Ids {42, 7, 19} are sent as [7, 19, 42].
                List<long> cardListAsc = cardList.OrderBy(c => c).ToList();

                // A new TermResponse is built for each client, but the sorted list is shared and
                // serialised unchanged for each one.
                foreach (Client client in ClientDevices.ToList())
                {
                    TermResponse<long> response = new TermResponse<long>()
                    {
                        RequestType = RequestType.StaffSync,
                        ResultList = cardListAsc
                    };

                    byte[] responseBuffer = Utils.StringToBytes(Utils.ObjectToJSON<TermResponse<long>>(response));
                    // Of the broadcasts in this method, only the staff sync resets the client's
                    // inactivity timer before sending.
                    client.ResetInactiveTimeOut();
                    client.SendData(responseBuffer);
                    ConsoleWrite(string.Format("Response sent to device client ({0}) -> {1}", client.ID, response), ConsoleColor.Yellow);
                }
            }
            // The RTC sync sends the hub's local DateTime.Now as it is at each send, so clients
            // later in the loop may receive a slightly later time.
            if (requestType.Equals(RequestType.RtcSync))
            {
                foreach (Client client in ClientDevices.ToList())
                {
                    TermResponse<DateTime> response = new TermResponse<DateTime>()
                    {
                        RequestType = RequestType.RtcSync,
                        ResultAsync = DateTime.Now
                    };

                    byte[] responseBuffer = Utils.StringToBytes(Utils.ObjectToJSON<TermResponse<DateTime>>(response));
                    client.SendData(responseBuffer);
                    ConsoleWrite(string.Format("Response sent to device client ({0}) -> {1}", client.ID, response), ConsoleColor.Yellow);
                }
            }
            // The device sync carries an empty string payload; only the RequestType tells the
            // client what to do.
            if (requestType.Equals(RequestType.DeviceSync))
            {
                foreach (Client client in ClientDevices.ToList())
                {
                    TermResponse<string> response = new TermResponse<string>()
                    {
                        RequestType = RequestType.DeviceSync,
                        ResultAsync = ""
                    };

                    byte[] responseBuffer = Utils.StringToBytes(Utils.ObjectToJSON<TermResponse<string>>(response));
                    client.SendData(responseBuffer);
                    ConsoleWrite(string.Format("Response sent to device client ({0}) -> {1}", client.ID, response), ConsoleColor.Yellow);
                }
            }
        }

        /// <summary>
        /// Broadcasts a payload that the caller supplies. The argument is cast to QuickPassInfo or
        /// ThresholdInfo according to requestType, so a mismatched argument throws
        /// InvalidCastException.
        /// </summary>
        protected void TerminalServer_ParametrizedRequestSent(RequestType requestType, Object argument)
        {
            if (requestType.Equals(RequestType.QuickPass))
            {
                // The same result object is wrapped and sent to every client, including any device
                // that originated it.
                QuickPassInfo result = (QuickPassInfo)argument;
                foreach (Client client in ClientDevices.ToList())
                {
                    TermResponse<QuickPassInfo> response = new TermResponse<QuickPassInfo>()
                    {
                        RequestType = RequestType.QuickPass,
                        ResultAsync = result
                    };

                    byte[] responseBuffer = Utils.StringToBytes(Utils.ObjectToJSON<TermResponse<QuickPassInfo>>(response));
                    client.SendData(responseBuffer);
                    ConsoleWrite(string.Format("Response sent to device client ({0}) -> {1}", client.ID, response), ConsoleColor.Yellow);
                }
            }
            if (requestType.Equals(RequestType.TempThresHoldSync))
            {
                ThresholdInfo result = (ThresholdInfo)argument;
                foreach (Client client in ClientDevices.ToList())
                {
                    TermResponse<ThresholdInfo> response = new TermResponse<ThresholdInfo>()
                    {
                        RequestType = RequestType.TempThresHoldSync,
                        ResultAsync = result
                    };

                    byte[] responseBuffer = Utils.StringToBytes(Utils.ObjectToJSON<TermResponse<ThresholdInfo>>(response));
                    client.SendData(responseBuffer);
                    ConsoleWrite(string.Format("Response sent to device client ({0}) -> {1}", client.ID, response), ConsoleColor.Yellow);
                }
            }
        }

        /// <summary>
        /// The three static mutexes are shared across all hub instances. Each one serialises a
        /// single kind of worker thread: quick pass, threshold or command response. Different kinds
        /// can still run at the same time.
        /// </summary>
        static Mutex quickPassMutex = new Mutex();

        /// <summary>
        /// Answers a device list request with the full device list from DataController. The answer
        /// goes to the client whose ID matches the stored ClienId. This worker takes no mutex.
        /// </summary>
        private void ProcessClientRequestTh(object reqObj)
        {
            ClientRequest clReq = (ClientRequest)reqObj;
            try
            {
                if (clReq.RequestType == RequestType.DeviceList)
                {
                    DataController controller = new DataController();
                    List<Device> list = controller.GetDeviceList();
                    ClientResponse<Device> clResp = new ClientResponse<Device>()
                    {
                        RequestType = RequestType.DeviceList,
                        ResultList = new List<Device>(list)
                    };
                    // The search uses ClientDevices. If the requester disconnected before the
                    // worker ran, no client matches and nothing is sent.
                    foreach (Client c in ClientDevices.ToList())
                    {
                        // The JSON is built inside the match, so it is serialised only when a
                        // recipient exists. The break stops after the first match.
                        if (c.ID.ToString().Equals(clReq.ClienId))
                        {
                            byte[] responseBuffer = Utils.StringToBytes(Utils.ObjectToJSON<ClientResponse<Device>>(clResp));
                            c.SendData(responseBuffer);
                            ConsoleWrite(string.Format("Response sent to device client ({0}) -> {1}", c.ID, clResp), ConsoleColor.Yellow);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: ProcessClientRequestTh.", e);
                ConsoleWrite("Process Client Response Error " + e.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Guards ProcessThresholdChangeResponseTh so two threshold updates never write the device
        /// row at the same time.
        /// </summary>
        static Mutex thresholdMutex = new Mutex();

        /// <summary>
        /// Stores a quick pass as a register with Id "0" and RegType NoCard. The temperature
        /// condition comes from the device's TempMax. The device is always told whether the write
        /// succeeded, and is told false on timeout.
        /// </summary>
        private void ProcessQuickPassResponseTh(object respObj)
        {
            quickPassMutex.WaitOne();
            try
            {
                QuickPassInfo info = (QuickPassInfo)respObj;
                Device device = info.Device;
                bool succeed = false;
                if (!info.TimeOut)
                {
                    // With the es-AR culture the decimal separator is a comma. That is why the "."
                    // in the temperatures is swapped for ",", and Convert.ToDateTime also parses
                    // info.Date under this culture.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                    string personId = "0";
                    string personName = info.Name;
                    string personDoc = info.Document;
                    string personReason = info.VisitReason;
                    // For example, "36.7" becomes "36,7", which Convert.ToDecimal reads as 36.7
                    // under es-AR. A null Temperature throws here and goes to the catch.
                    string personTemp = info.Temperature.Replace(".", ",");
                    string personEnvTemp = info.EnvTemperature.Replace(".", ",");

                    // If device is null, reading TempMax throws NullReferenceException. That is
                    // caught below, and in that case no reply is sent.
                    TempCondition condType = GetCondType(personTemp, device.TempMax);

                    // An empty or null name is stored as "-", while the console line still prints
                    // the raw info.Name.
                    Person person = new Person()
                    {
                        Id = personId,
                        Name = (string.IsNullOrEmpty(info.Name)) ? "-": info.Name,
                        Date = Convert.ToDateTime(info.Date),
                        RegType = (int)RegisterType.NoCard,
                        Temperature = personTemp,
                        EnvTemperature = personEnvTemp,
                        CondType = (int)condType,
                        Document = personDoc,
                        VisitReason = personReason
                    };

                    DataController dataController = new DataController();
                    succeed = dataController.AddRegister(person);

                    if (succeed)
                    {
                        ConsoleWrite(string.Format("New Register Added. TagId: {0}, Name: {1}, Document: {2}, Visit Reason: {3}, Type: {4}, Temp: {5}, EnvTemp: {6}, Condition: {7}",
                            personId, personName, personDoc, personReason, "Ingreso sin Tarjeta o Visita", personTemp, personEnvTemp, Utils.GetEnumDescription(condType)), ConsoleColor.Cyan);
                    }
                    // Replies with the result of AddRegister, so a rejected insert reaches the
                    // device as false.
                    SendQuickPassResponse(info, succeed);
                }
                else
                {
                    ConsoleWrite(string.Format("Quick pass from device {0} Time Out.", info.Device.SerialNumber), ConsoleColor.Red);
                    // A timed-out quick pass writes nothing and answers false.
                    SendQuickPassResponse(info, false);
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: ProcessQuickPassResponseTh.", e);
                ConsoleWrite("Process Response Error" + e.Message, ConsoleColor.Red);
            }
            // Released after the try/catch, so an exception in the body does not leave the mutex
            // held. It is released on the same thread that acquired it, as Mutex ownership
            // requires.
            quickPassMutex.ReleaseMutex();
        }

        /// <summary>
        /// Stores the TempMin and TempMax carried in the message's Device under its serial number,
        /// then replies to the sender with the outcome. A timeout skips the update and replies
        /// false.
        /// </summary>
        private void ProcessThresholdChangeResponseTh(object respObj)
        {
            thresholdMutex.WaitOne();
            try
            {
                ThresholdInfo info = (ThresholdInfo)respObj;
                Device device = info.Device;
                bool succeed = false;
                if (!info.TimeOut)
                {
                    // The serial number acts as the device key for UpdateDevice, and the limits
                    // stay strings as sent.
                    int deviceId = device.SerialNumber;
                    string tempMin = device.TempMin;
                    string tempMax = device.TempMax;

                    DataController dataController = new DataController();
                    succeed = dataController.UpdateDevice(deviceId, tempMin, tempMax);

                    if (succeed)
                    {
                        ConsoleWrite(string.Format("Device temperature limits update. Serial Number: {0}, TempMin: {1}, TempMax: {2} ",
                            deviceId, tempMin, tempMax), ConsoleColor.Cyan);
                    }
                }
                else
                {
                    ConsoleWrite(string.Format("Temperature Threshold change from device {0} Time Out.", info.Device.SerialNumber), ConsoleColor.Red);
                }
                // Unlike the quick pass path, the reply is sent after the if/else for both
                // outcomes. It is skipped only when an exception is thrown earlier.
                SendThresholdChangeResponse(info, succeed);
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: ProcessQuickPassResponseTh.", e);
                ConsoleWrite("Process Response Error" + e.Message, ConsoleColor.Red);
            }
            thresholdMutex.ReleaseMutex();
        }

        /// <summary>
        /// Sends a TermResponse&lt;bool&gt; to the one client whose ID string equals info.ClientId.
        /// </summary>
        private void SendQuickPassResponse(QuickPassInfo info, bool succeed)
        {
            try
            {
                // Looks clients up in terminalServer.Clients, not ClientDevices. A reply reaches
                // the requester only if that collection still holds it.
                foreach (Client client in terminalServer.Clients.ToList())
                {
                    string clientId = client.ID.ToString();
                    // If info.ClientId is null, Equals throws. The catch logs it, and no reply is
                    // sent.
                    if (info.ClientId.Equals(clientId))
                    {
                        byte[] responseBuffer =
                        Utils.StringToBytes(
                        Utils.ObjectToJSON<TermResponse<bool>>(
                        new TermResponse<bool>()
                        {
                            RequestType = RequestType.QuickPass,
                            ResultAsync = succeed
                        })
                        );
                        client.SendData(responseBuffer);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcHubBase. SendQuickPassResponse.", e);
            }
        }

        private void SendThresholdChangeResponse(ThresholdInfo info, bool succeed)
        {
            try
            {
                foreach (Client client in terminalServer.Clients.ToList())
                {
                    string clientId = client.ID.ToString();
                    if (info.ClientId.Equals(clientId))
                    {
                        byte[] responseBuffer =
                        Utils.StringToBytes(
                        Utils.ObjectToJSON<TermResponse<bool>>(
                        new TermResponse<bool>()
                        {
                            RequestType = RequestType.TempThresHoldSync,
                            ResultAsync = succeed
                        })
                        );
                        client.SendData(responseBuffer);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcHubBase. SendThresholdChangeResponse.", e);
            }
        }

        /// <summary>
        /// Serialises command responses, so entry processing, register writes and assistance
        /// updates for card reads never overlap.
        /// </summary>
        static Mutex responseMutex = new Mutex();

        /// <summary>
        /// Handles a successful EntryGet command response. It parses the body, adds a register for
        /// the card and updates the employee's assistance. It then runs the RTC check. Responses
        /// that are not OK or are another command are ignored.
        /// </summary>
        private void ProcessResponseTh(object respObj)
        {
            responseMutex.WaitOne();
            Response response = (Response)respObj;
            // Name is compared with the description text of CommandName.EntryGet, not with the
            // enum value.
            if (response.State.Equals(RespState.OK) &&
                response.Name.Equals(Utils.GetEnumDescription(CommandName.EntryGet)))
            {
                try
                {
                    // Finds the reporting device by matching SerialNumber to the response Address.
                    // If none matches, device is null, and the condition later falls back to
                    // normal.
                    Device device = dataController.GetDeviceList().FirstOrDefault(d => d.SerialNumber.Equals(response.Address));

                    Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                    DateTime date = DateTime.Now;

                    ConsoleWrite("DEBUG: BODY: " + response.Body, ConsoleColor.Yellow);

                    // The body is comma-separated, and at least six fields are needed: index 1
                    // time, 2 date, 3 tag Id, 4 temperature, 5 environment temperature. A shorter
                    // body throws IndexOutOfRangeException before the inner try, and the outer
                    // catch handles it.
                    string[] args = response.Body.Split(new char[] { ',' });

                    // Date and time are joined as "date time" so Convert.ToDateTime can parse one
                    // string under the es-AR culture.
                    string time = string.Format("{0} {1}", args[2], args[1]);

                    long tagId = 0;
                    string temp = args[4].Replace(".", ",");
                    string envTemp = args[5].Replace(".", ",");
                    RegisterType regType = RegisterType.Incoming;
                    TempCondition condType = TempCondition.normal;
                    string personName = "";

                    // Date and tag parsing come first. If either fails, tagId stays 0 and no
                    // register is written. GetRegType, GetCondType and GetPersonName catch their
                    // own errors and fall back to their defaults.
                    try
                    {                                                
                        date = Convert.ToDateTime(time);
                        tagId = Convert.ToInt64(args[3]);
                        // Computed before this read is stored, so the type alternates with the
                        // person's last register of the day.
                        regType = GetRegType(tagId);
                        // A null device gives a null TempMax. GetCondType then throws and catches
                        // internally, and returns normal.
                        condType = GetCondType(temp, device?.TempMax);
                        personName = GetPersonName(tagId);
                    }
                    catch (Exception e)
                    {
                        ConsoleWrite("Error: " + e.Message, ConsoleColor.Yellow);
                    }
                    ConsoleWrite("TAG ID: " + tagId.ToString(), ConsoleColor.Yellow);

                    // A tag of 0 means parsing failed or no card was read. Nothing is stored in
                    // either case.
                    if (tagId > 0)
                    {
                        Person person = new Person()
                        {
                            Id = tagId.ToString(),
                            Name = personName,
                            Date = date,
                            RegType = (int)regType,
                            Temperature = temp,
                            EnvTemperature = envTemp,
                            CondType = (int)condType,
                            TagId = tagId
                        };

                        DataController dataController = new DataController();
                        bool succeed = dataController.AddRegister(person);

                        if (succeed)
                        {
                            ConsoleWrite(string.Format("New Register Added. TagId: {0}, Name: {1}, Type: {2}, Temp: {3}, EnvTemp: {4}, Condition: {5}",
                                tagId, personName, Utils.GetEnumDescription(regType), temp, envTemp, Utils.GetEnumDescription(condType)), ConsoleColor.Cyan);
                        }

                        // Assistance is attempted even if AddRegister returned false.
                        AddAssistance(person);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteIfExists("Error: ProcessResponseTh.", e);
                    ConsoleWrite("Process Response Error" + e.Message, ConsoleColor.Red);
                }

                // Runs for every OK EntryGet response, even when processing failed. Card reads are
                // what drive the periodic RTC broadcast.
                checkDeviceDate();
            }
            // The mutex is acquired and released outside any try, so an exception thrown before
            // the inner try in this method would leave it held.
            responseMutex.ReleaseMutex();
        }

        /// <summary>
        /// Keeps one assistance record per employee from this register. Only employees whose
        /// GetTypeCA is Mtc are handled. An incoming register creates the record or fills its entry
        /// hour, and an outgoing one sets the exit hour.
        /// </summary>
        private void AddAssistance(Person person)
        {
            try
            {
                DataController dataController = new DataController();
                int? empId = dataController.GetEmpId(person);
                // A card that maps to no employee, or to an employee with another access-control
                // type, is skipped without logging.
                if (empId != null && dataController.GetTypeCA(empId.Value) == TypeCA.Mtc)
                {
                    Assistance assistance = dataController.GetAssistance(empId.Value);
                    Person lastIncoming = dataController.GetLastIncoming(person.TagId);

                    // Hours are stored as HHmm. For example, 08:05 becomes "0805" in the string
                    // field and 805 once converted to int for the update calls.
                    DateTime assDate = person.Date;

                    // There is no existing assistance for the employee, so a new record has to be
                    // created.
                    if (assistance == null)
                    {
                        if (person.RegType == (int)RegisterType.Incoming)
                        {
                            // Uses the earlier of this register's time and the last incoming time
                            // as the entry. For example, if the last incoming was at 07:50 and
                            // this read is at 08:05, the entry hour is "0750".
                            if (lastIncoming != null)
                            {
                                DateTime lastIncomingDate = lastIncoming.Date;

                                if (lastIncomingDate < assDate)
                                {
                                    assDate = lastIncomingDate;
                                }
                            }

                            // AssistanceDate uses yyyyMMdd from the same chosen timestamp, so a
                            // last incoming on an earlier day would also move the date.
                            Assistance newAssistance = new Assistance()
                            {
                                EmployeeId = empId.Value,
                                AssistanceDate = assDate.ToString("yyyyMMdd"),
                                Observation = "",
                                EntryHour = assDate.ToString("HHmm")
                            };

                            bool succeed = dataController.AddAssistance(newAssistance);

                            if (succeed)
                            {
                                ConsoleWrite(string.Format("New Assistance Added. TagId: {0}, PersonalId: {1}, Name: {2}, Type: {3}",
                                    person.TagId, empId, person.Name, Utils.GetEnumDescription(RegisterType.Incoming)), ConsoleColor.Cyan);
                            }
                        }
                        else if (lastIncoming == null)
                        {
                            // Reached for an outgoing register with no earlier incoming. The
                            // record is created with EntryHour "0" and the exit is then written.
                            // An outgoing register that does have an earlier incoming creates
                            // nothing.
                            Assistance newAssistance = new Assistance()
                            {
                                EmployeeId = empId.Value,
                                AssistanceDate = assDate.ToString("yyyyMMdd"),
                                Observation = "",
                                EntryHour = "0"
                            };

                            bool succeed = dataController.AddAssistance(newAssistance);

                            if (succeed)
                            {
                                ConsoleWrite(string.Format("New Assistance Added. TagId: {0}, PersonalId: {1}, Name: {2}, Type: {3}",
                                    person.TagId, empId, person.Name, Utils.GetEnumDescription(RegisterType.Incoming)), ConsoleColor.Cyan);

                                // The exit update needs the new record's Id, so it is fetched
                                // again with GetAssistance after the insert.
                                int time = Convert.ToInt32(assDate.ToString("HHmm"));
                                succeed = dataController.UpdateOutgoingAssistance(
                                    dataController.GetAssistance(empId.Value).Id,
                                    AssistanceState.Presented,
                                    RegisterMode.RfidCard,
                                    time
                                );

                                if (succeed)
                                {
                                    ConsoleWrite(string.Format("New Assistance Updated. TagId: {0}, PersonalId: {1}, Name: {2}, Type: {3}",
                                        person.TagId, empId, person.Name, Utils.GetEnumDescription(RegisterType.Outgoing)), ConsoleColor.Cyan);
                                }
                            }
                        }
                    }
                    else if (assistance.EntryHour == "" || assistance.EntryHour == "0")
                    {
                        // An entry hour of "" or "0" means no entry was recorded. This register
                        // fills it, and the exit is then reset to 0.
                        int time = Convert.ToInt32(person.Date.ToString("HHmm"));
                        bool succeed = dataController.UpdateIncomingAssistance(
                            assistance.Id,
                            AssistanceState.Presented,
                            RegisterMode.RfidCard,
                            time
                        );

                        if (succeed)
                        {
                            ConsoleWrite(string.Format("New Assistance Updated. TagId: {0}, PersonalId: {1}, Name: {2}, Type: {3}",
                                person.TagId, empId, person.Name, Utils.GetEnumDescription(RegisterType.Incoming)), ConsoleColor.Cyan);

                            // Writing 0 clears any exit hour left from the placeholder path, so
                            // the record shows an entry with no exit yet.
                            int exitHour = 0;
                            succeed = dataController.UpdateOutgoingAssistance(
                                assistance.Id,
                                AssistanceState.Presented,
                                RegisterMode.RfidCard,
                                exitHour
                            );

                            if (succeed)
                            {
                                ConsoleWrite(string.Format("New Assistance Updated. TagId: {0}, PersonalId: {1}, Name: {2}, Type: {3}",
                                    person.TagId, empId, person.Name, Utils.GetEnumDescription(RegisterType.Outgoing)), ConsoleColor.Cyan);
                            }
                        }
                    }
                    else
                    {
                        // The record already has an entry, so this register overwrites the exit
                        // hour. Later reads keep moving the exit to the latest time.
                        int time = Convert.ToInt32(person.Date.ToString("HHmm"));
                        bool succeed = dataController.UpdateOutgoingAssistance(
                            assistance.Id,
                            AssistanceState.Presented,
                            RegisterMode.RfidCard,
                            time
                        );

                        if (succeed)
                        {
                            ConsoleWrite(string.Format("New Assistance Updated. TagId: {0}, PersonalId: {1}, Name: {2}, Type: {3}",
                                person.TagId, empId, person.Name, Utils.GetEnumDescription(RegisterType.Outgoing)), ConsoleColor.Cyan);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: AddAssistance.", e);
                ConsoleWrite("Process Response Error" + e.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Sends the RTC sync during even hours and re-arms it during odd hours. For example, reads
        /// at 14:05, 14:40, 15:10 and 16:02 sync at 14:05, skip at 14:40, reset at 15:10 and sync
        /// again at 16:02.
        /// </summary>
        private void checkDeviceDate()
        {
            try
            {
                // HH gives a 24-hour value from 00 to 23, so hours 0, 2, … 22 are the sync hours.
                if ((Convert.ToInt32(DateTime.Now.ToString("HH")) % 2).Equals(0))
                {
                    SynchronizeRtc();
                }
                else
                {
                    rtcSynchronized = false;
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcHubBase. checkDeviceDate", e);
            }            
        }

        /// <summary>
        /// Broadcasts the hub's current time to every client unless a broadcast has already been
        /// sent since the flag was last cleared.
        /// </summary>
        protected void SynchronizeRtc()
        {
            try
            {
                // The flag is tested and set without a lock. It is called under responseMutex from
                // ProcessResponseTh, but a caller outside that path could race it.
                if (!rtcSynchronized)
                {
                    // The flag is set before sending, so a failure part way through the loop still
                    // counts as synchronised until the next odd hour clears it.
                    rtcSynchronized = true;
                    foreach (Client client in ClientDevices.ToList())
                    {
                        TermResponse<DateTime> response = new TermResponse<DateTime>()
                        {
                            RequestType = RequestType.RtcSync,
                            ResultAsync = DateTime.Now
                        };

                        byte[] responseBuffer = Utils.StringToBytes(Utils.ObjectToJSON<TermResponse<DateTime>>(response));
                        client.SendData(responseBuffer);
                        ConsoleWrite(string.Format("Response sent to device client ({0}) -> {1}", client.ID, response), ConsoleColor.Yellow);
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                Log.WriteIfExists("Error: MtcHubBase. SynchronizeRtc", e);
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcHubBase. SynchronizeRtc", e);
            }
        }

        /// <summary>
        /// Returns the name of the user whose Id equals the tag, or "" if there is none or the
        /// lookup fails.
        /// </summary>
        private string GetPersonName(long tagId)
        {
            string name = "";

            try
            {
                // PersonInfo.Id is compared with the long tag, so the name lookup depends on user
                // Ids being card numbers, just as the staff sync list does.
                PersonInfo info = dataController.GetUserList().FirstOrDefault(p => p.Id.Equals(tagId));
                if (info != null)
                    name = info.Name;
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcHubBase. GetPersonName", e);
            }

            return name;
        }

        /// <summary>
        /// Classifies a temperature against the device maximum. Temperatures below 37.1 are normal.
        /// Those from 37.1 up to but not including tempMax are elevated, and tempMax or above is
        /// critical. Any parse failure or null input returns normal.
        /// </summary>
        private TempCondition GetCondType(string temperature, string devTempMax)
        {
            TempCondition condType = TempCondition.normal;

            try
            {
                // The es-AR culture makes the comma the decimal separator. The "." to "," swap is
                // harmless when callers have already done it.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                decimal temp = Convert.ToDecimal(temperature.Replace(".", ","));
                decimal tempMax = Convert.ToDecimal(devTempMax.Replace(".", ","));

                // The lower bound for elevated is fixed here. Only the upper bound comes from the
                // device.
                decimal minElevated = 37.1M;

                // With tempMax 38: 36.8 is normal, 37.5 is elevated, and 38.0 is critical. If
                // tempMax is 37.1 or lower this branch can never hold, so readings jump straight
                // from normal to critical.
                if (temp >= minElevated && temp < tempMax)
                {
                    condType = TempCondition.elevated;
                }
                // Checked after the elevated test, so a value at or above tempMax always ends up
                // critical.
                if (temp >= tempMax)
                {
                    condType = TempCondition.critical;
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcClientBase. GetCondType", e);
            }

            return condType;
        }

        /// <summary>
        /// Chooses Incoming or Outgoing by alternating with the person's latest register today. If
        /// there is none, the result is Incoming. After an Incoming it is Outgoing, and after
        /// anything else it is Incoming.
        /// </summary>
        private RegisterType GetRegType(long tagId)
        {
            RegisterType regType = RegisterType.Incoming;
            string id = tagId.ToString();

            try
            {
                // The window runs from local midnight to now, so the alternation restarts each
                // day. Someone still inside at midnight gets Incoming on their next read.
                DateTime lastReg = DateTime.Now;
                DateTime firstReg = new DateTime(lastReg.Year, lastReg.Month, lastReg.Day);
                DataController dataController = new DataController();
                List<Person> logList = dataController.GetRegisterList(firstReg, lastReg);
                if (logList.Count > 0)
                {
                    // Register Ids are strings. Card reads store the tag number, so the tag is
                    // compared with its ToString form.
                    logList = logList.Where(w => w.Id.Equals(id)).ToList();
                    if (logList.Count > 0)
                    {
                        // If two registers share the same latest timestamp, FirstOrDefault takes
                        // the first of them in list order.
                        DateTime last = logList.Max(p => p.Date);
                        int type = logList.FirstOrDefault(p => p.Date.Equals(last)).RegType;
                        // For example, if the last register today was Incoming at 08:05, the next
                        // read becomes Outgoing. If it was Outgoing or NoCard, the next read
                        // becomes Incoming.
                        regType = (type.Equals((int)RegisterType.Incoming)) ? RegisterType.Outgoing : RegisterType.Incoming;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: MtcHubBase. GetRegType", e);
                ConsoleWrite(e.Message, ConsoleColor.Red);
            }

            return regType;
        }

        /// <summary>
        /// Writes one timestamped console line in the given colour, then restores the previous
        /// colour for later output.
        /// </summary>
        protected void ConsoleWrite(string message, ConsoleColor color = ConsoleColor.Yellow)
        {
            // Foreground colour is global to the console, and worker threads call this method
            // concurrently, so interleaved calls may print a line in another call's colour.
            ConsoleColor prevColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(string.Format(" Mtc Hub Server {0} -> ", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")) + message);
            Console.ForegroundColor = prevColor;
        }
    }
}
