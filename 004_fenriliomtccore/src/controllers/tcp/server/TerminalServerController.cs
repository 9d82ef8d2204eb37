/*
 * Accepts TCP connections from terminal clients, reads each message as JSON and answers it from
 * the data layer or passes it on as an event. Initialize reads the configuration and wires the
 * server's events, and it must run before Start, which takes its port from that configuration.
 * Received data is handled one message at a time under a static mutex. Most queries then run on a
 * new thread per request, and the reply is sent back over the client list. Sync and pass requests
 * are raised as events, split between the local and the remote variant by the configured service
 * mode.
 */
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.model;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.interfaces;
using fenrilio.mtc.core.service.enums;
using fenrilio.mtc.core.tcp;
using fenrilio.mtc.core.tcp.interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using fenrilio.mtc.core.log;
using System.IO.Ports;
using Tcp = fenrilio.mtc.core.tcp;

namespace fenrilio.mtc.core.controllers.tcp.server
{
    /// <summary>
    /// Runs the terminal TCP server as a service, keeps the list of connected clients, and turns
    /// client messages into replies or outgoing request events.
    /// </summary>
    public class TerminalServerController : IService
    {
        Configuration configuration;
        IServer server;
        /// <summary>
        /// Raised for every ordinary request after its worker thread has started, with the raw
        /// bytes, client ID, IP and port; QuickPass and TempThresHoldSync messages do not raise it.
        /// </summary>
        public event Action<byte[], Guid, string, int> DataReceived;
        public event Action<Guid, int> ClientConnected;
        public event Action<Guid, int> ClientDisconnected;
        /// <summary>
        /// RequestSent and LocalRequestSent carry requests without arguments; the parametrized pair
        /// carry the argument object with the requesting client's ID already filled in. Which of
        /// each pair fires depends on whether ServiceMode equals Standalone.
        /// </summary>
        public event Action<RequestType> RequestSent;
        public event Action<RequestType> LocalRequestSent;
        public event Action<RequestType, object> ParametrizedRequestSent;
        public event Action<RequestType, object> ParametrizedLocalRequestSent;
        /// <summary>
        /// Set only by the constructor that takes a port; nothing else in this class reads it.
        /// </summary>
        SerialPort ComPort = null;
        public ServiceState State { get; private set; }
        /// <summary>
        /// Replaced, never changed in place, on each connect and disconnect, so a thread that is
        /// going through the clients to answer one is not disturbed by another coming or going.
        /// </summary>
        public List<Tcp.Client> Clients { get; private set; }
        /// <summary>
        /// Serializes the copy-and-replace updates to Clients made by the connect, disconnect and
        /// inactive handlers, so two updates at once cannot lose one another's change.
        /// </summary>
        private readonly object clientsLock = new object();
        public TerminalServerController()
        {

            State = ServiceState.Stopped;
        }

        public TerminalServerController(SerialPort commandPort)
        {
            this.ComPort = commandPort;
            State = ServiceState.Stopped;
        }
        public void Initialize()
        {
            // SetConfiguration runs before Read, and the object that Read returns is kept and used
            // later by Start and by each mode check.
            Configuration.SetConfiguration();
            configuration = Configuration.Read();
            // Each server event is subscribed before Clients is created; the handlers that touch
            // Clients rely on it being non-null once the server runs.
            server = new Tcp.Server(AddressFamily.InterNetwork, configuration.TerminalConfig.MaxConn);
            server.StateChanged += Server_StateChanged;
            server.ServerError += Server_ServerError;
            server.ClientConnected += Server_ClientConnected;
            server.ClientDataReceived += Server_ClientDataReceived;
            server.ClientDataSent += Server_ClientDataSent;
            server.ClientDisconnected += Server_ClientDisconnected;
            server.ClientInactive += Server_ClientInactive;
            server.ClientRequestTimeOut += Server_ClientRequestTimeOut;
            Clients = new List<Tcp.Client>();
            ConsoleWrite("Initialized.");
        }

        public void Start()
        {
            // Dereferences configuration before the null check on server, so Start only works
            // after Initialize has run.
            int port = configuration.TerminalConfig.TcpPort;
            int maxInactiveTimeInSecs = 10;
            int checkStateInSecs = 2;
            // Start does nothing when Initialize has not created the server; only the configured
            // port is taken from settings, while the other two values passed to the server are
            // fixed here.
            if (server != null)
            {
                server.Start(port, maxInactiveTimeInSecs, checkStateInSecs);
                ConsoleWrite(string.Format("(Port:{0}) Listen...", port));
            }
        }


        public void Stop()
        {
            if (server != null)
            {
                server.Stop();
            }
        }

        private void Server_ServerError(string message)
        {

        }

        private void Server_StateChanged(ServiceState state)
        {
            // Mirrors the server's own state, so State reports whatever the server last raised,
            // starting from Stopped.
            State = state;
        }

        private void Server_ClientConnected(Tcp.Client client)
        {
            lock (clientsLock)
            {
                // Builds a new list holding the old clients plus this one and swaps the reference,
                // so a foreach already running over the old list keeps its own snapshot.
                Clients = new List<Tcp.Client>(Clients) { client };
            }
            ConsoleWrite(string.Format("MTC Terminal client ({0}) connected.", client.ID));
            ConsoleWrite("Total: " + Clients.Count.ToString());
            // The count passed on is read from Clients after the lock is released, so it is the
            // count at the moment of reading.
            ClientConnected?.Invoke(client.ID, Clients.Count);
        }

        private void Server_ClientDisconnected(Tcp.Client client)
        {
            ConsoleWrite(string.Format("MTC Terminal client ({0}) disconnected.", client.ID));
            lock (clientsLock)
            {
                // Drops every entry whose ID equals the leaving client's ID. If the ID is not in
                // the list, the new list has the same members as before.
                Clients = Clients.Where(c => !c.ID.Equals(client.ID)).ToList();
            }
            ConsoleWrite("Total: " + Clients.Count.ToString());
            ClientDisconnected?.Invoke(client.ID, Clients.Count);
        }
        /// <summary>
        /// Static, so it is shared by every instance of this controller in the process: received
        /// data is handled one message at a time across all of them.
        /// </summary>
        private static Mutex mutex = new Mutex();
        private void Server_ClientDataReceived(Tcp.Client client, byte[] data)
        {
            mutex.WaitOne();
            try
            {
                // Each message is decoded twice: first into HubSerialized, only to read
                // RequestType, then into the concrete request type for that kind.
                string message = Utils.BytesToString(data);

                HubSerialized hubSerialized = Utils.JSONToObject<HubSerialized>(message);
                // QuickPass and TempThresHoldSync are handled inline: the argument is tagged with
                // the sender's ID so a later reply can find the client, then the message is raised
                // as an event. These return early after releasing the mutex, so they skip the
                // logging and the DataReceived event below.
                if (hubSerialized.RequestType == RequestType.QuickPass)
                {
                    TermRequestParametrized<QuickPassInfo> termRequestParametrized = Utils.JSONToObject<TermRequestParametrized<QuickPassInfo>>(message);
                    termRequestParametrized.Argument.ClientId = client.ID.ToString();
                    if (configuration.ServiceMode.Equals((int)ConnectionMode.Standalone))
                    {
                        ParametrizedLocalRequestSent?.Invoke(RequestType.QuickPass, termRequestParametrized.Argument);
                    }
                    else
                    {
                        ParametrizedRequestSent?.Invoke(RequestType.QuickPass, termRequestParametrized.Argument);
                    }

                    mutex.ReleaseMutex();
                    return;
                }
                if (hubSerialized.RequestType == RequestType.TempThresHoldSync)
                {
                    TermRequestParametrized<ThresholdInfo> termRequestParametrized = Utils.JSONToObject<TermRequestParametrized<ThresholdInfo>>(message);
                    termRequestParametrized.Argument.ClientId = client.ID.ToString();
                    if (configuration.ServiceMode.Equals((int)ConnectionMode.Standalone))
                    {
                        ParametrizedLocalRequestSent?.Invoke(RequestType.TempThresHoldSync, termRequestParametrized.Argument);
                    }
                    else
                    {
                        ParametrizedRequestSent?.Invoke(RequestType.TempThresHoldSync, termRequestParametrized.Argument);
                    }
                    mutex.ReleaseMutex();
                    return;
                }
                TermRequest termRequest = Utils.JSONToObject<TermRequest>(message);
                // Stores the sender's ID as a string. The reply handlers compare it with each
                // client's ID.ToString() to find the one to answer.
                termRequest.ClienId = client.ID.ToString();
                ConsoleWrite(string.Format("Data received from terminal client ({0})", client.ID), ConsoleColor.Green);
                ConsoleWrite("Request -> " + termRequest.ToString(), ConsoleColor.Green);
                // Processing moves to its own thread so the mutex is released without waiting for
                // database work; the request object is passed as the thread's start argument.
                Thread th = new Thread(ProcessClientRequestTh);
                th.Start(termRequest);
                DataReceived?.Invoke(data, client.ID, client.IP, client.Port);
            }
            catch (Exception ex)
            {
                // A message that fails to parse or dispatch is logged and dropped; the mutex is
                // still released below, and the client gets no answer.
                Log.WriteIfExists("Error: Server_ClientDataReceived.", ex);
                ConsoleWrite("Server client data received. " + ex.Message, ConsoleColor.Red);
            }
            mutex.ReleaseMutex();
        }

        #region Process Client Requests
        /// <summary>
        /// Runs on its own thread for each request. Query types start a further thread with the
        /// matching handler. Sync types only raise events, and any type not listed here is ignored
        /// without a reply.
        /// </summary>
        private void ProcessClientRequestTh(object reqObj)
        {
            TermRequest request = (TermRequest)reqObj;
            try
            {
                switch (request.RequestType)
                {
                    case RequestType.RegisterList:
                        Thread thRegList = new Thread(RegisterListTH);
                        thRegList.Start(request);
                        break;
                    case RequestType.RegisterTodayList:
                        Thread thTodayRegList = new Thread(RegisterTodayListTH);
                        thTodayRegList.Start(request);
                        break;
                    case RequestType.ReportRegisterList:
                        Thread thRepRegList = new Thread(ReportRegisterListTH);
                        thRepRegList.Start(request);
                        break;
                    case RequestType.LastRegister:
                        Thread thLastRegister = new Thread(LastRegisterTH);
                        thLastRegister.Start(request);
                        break;
                    case RequestType.DeviceList:
                        Thread thDevList = new Thread(DeviceListTH);
                        thDevList.Start(request);
                        break;
                    case RequestType.AnyDayStat:
                        Thread thDayStat = new Thread(AnyDayStatTH);
                        thDayStat.Start(request);
                        break;
                    case RequestType.AnyWeekStatYear:
                        Thread thAnyWeekStatYear = new Thread(AnyWeekStatYearTH);
                        thAnyWeekStatYear.Start(request);
                        break;
                    case RequestType.AnyWeekStatMonth:                            
                        Thread thAnyWeekStatMonth = new Thread(AnyWeekStatMonthTH);
                        thAnyWeekStatMonth.Start(request);
                        break;
                    case RequestType.AnyWeekStat:
                        Thread thAnyWeekStat = new Thread(AnyWeekStatTH);
                        thAnyWeekStat.Start(request);
                        break;
                    case RequestType.StaffSync:
                        if (configuration.ServiceMode.Equals((int)ConnectionMode.Standalone))
                        {
                            LocalRequestSent?.Invoke(RequestType.StaffSync);
                        }
                        else
                        {
                            RequestSent?.Invoke(RequestType.StaffSync);
                        }
                        break;
                    case RequestType.RtcSync:
                        // RtcSync always goes out through RequestSent, whatever the service mode,
                        // unlike StaffSync and DeviceSync.
                        RequestSent?.Invoke(RequestType.RtcSync);
                        break;
                    case RequestType.DeviceSync:
                        if (configuration.ServiceMode.Equals((int)ConnectionMode.Standalone))
                        {
                            LocalRequestSent?.Invoke(RequestType.DeviceSync);
                        }
                        else
                        {
                            RequestSent?.Invoke(RequestType.DeviceSync);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: ProcessClientRequestTh.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Reads a start and an end date from the first two arguments, loads the register list for
        /// that range, and sends it as a ReportRegisterList reply to the requesting client alone.
        /// It takes the same data path as RegisterListTH, and the two differ only in the reply
        /// type.
        /// </summary>
        private void ReportRegisterListTH(object reqObj)
        {
            try
            {
                TermRequest request = (TermRequest)reqObj;
                // Sets the culture on this worker thread before Convert.ToDateTime, so the
                // argument strings are parsed in the es-AR format, with the day before the month.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                DataController dc = new DataController();
                var args = request.Arguments;
                // Needs at least two arguments. Fewer, or text that is not a date, throws, and the
                // error is logged without a reply being sent.
                DateTime dateFrom = Convert.ToDateTime(args[0].ToString());
                DateTime dateTo = Convert.ToDateTime(args[1].ToString());
                List<Person> regList = dc.GetRegisterList(dateFrom, dateTo);
                TermResponse<Person> termRes = new TermResponse<Person>() { RequestType = RequestType.ReportRegisterList, ResultList = new List<Person>(regList) };
                // Walks the snapshot of Clients taken when the loop starts and stops at the first
                // ID match. If the client has already left, nothing is sent.
                foreach (Tcp.Client client in Clients)
                {
                    if (client.ID.ToString().Equals(request.ClienId))
                    {
                        byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                        client.SendData(termResSerialized);
                        ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: ReportRegisterListTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Same flow as ReportRegisterListTH: parses two date arguments under es-AR, loads the
        /// register list for the range, and answers only the sender, tagged RegisterList.
        /// </summary>
        private void RegisterListTH(object reqObj)
        {
            try
            {
                TermRequest request = (TermRequest)reqObj;
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                DataController dc = new DataController();
                var args = request.Arguments;
                DateTime dateFrom = Convert.ToDateTime(args[0].ToString());
                DateTime dateTo = Convert.ToDateTime(args[1].ToString());
                List<Person> regList = dc.GetRegisterList(dateFrom, dateTo);
                TermResponse<Person> termRes = new TermResponse<Person>() { RequestType = RequestType.RegisterList, ResultList = new List<Person>(regList) };
                foreach (Tcp.Client client in Clients)
                {
                    if (client.ID.ToString().Equals(request.ClienId))
                    {
                        byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                        client.SendData(termResSerialized);
                        ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: RegisterListTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Takes no arguments and loads only the list for today. The reply is tagged RegisterList,
        /// so the terminal receives it under the same type as a ranged list.
        /// </summary>
        private void RegisterTodayListTH(object reqObj)
        {
            try
            {
                TermRequest request = (TermRequest)reqObj;
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                DataController dc = new DataController();
                List<Person> regList = dc.GetTodayRegisterList();
                TermResponse<Person> termRes = new TermResponse<Person>() { RequestType = RequestType.RegisterList, ResultList = new List<Person>(regList) };
                foreach (Tcp.Client client in Clients)
                {
                    if (client.ID.ToString().Equals(request.ClienId))
                    {
                        byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                        client.SendData(termResSerialized);
                        ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: RegisterTodayListTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Sends the most recent register as a single result in ResultAsync. When the data layer
        /// returns null, no reply is sent at all.
        /// </summary>
        private void LastRegisterTH(object reqObj)
        {
            try
            {
                TermRequest request = (TermRequest)reqObj;
                DataController dc = new DataController();
                Person person = dc.GetLastRegister();
                if (person != null)
                {
                    TermResponse<Person> termRes = new TermResponse<Person>() { RequestType = RequestType.LastRegister, ResultAsync = person };
                    foreach (Tcp.Client client in Clients)
                    {
                        if (client.ID.ToString().Equals(request.ClienId))
                        {
                            byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                            client.SendData(termResSerialized);
                            ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: LastRegisterTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Sends the full device list from the data layer to the requesting client; unlike the
        /// register replies, the list is passed on without being copied.
        /// </summary>
        private void DeviceListTH(object reqObj)
        {
            try
            {
                TermRequest request = (TermRequest)reqObj;
                DataController dc = new DataController();
                List<Device> devList = dc.GetDeviceList();
                TermResponse<Device> termRes = new TermResponse<Device>() { RequestType = RequestType.DeviceList, ResultList = devList };
                foreach (Tcp.Client client in Clients)
                {
                    if (client.ID.ToString().Equals(request.ClienId))
                    {
                        byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                        client.SendData(termResSerialized);
                        ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: DeviceListTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Always reports today's totals; any arguments in the request are not read.
        /// </summary>
        private void AnyDayStatTH(object reqObj)
        {
            try
            {
                TermRequest request = (TermRequest)reqObj;
                DataController dc = new DataController();
                RegTotal rt = dc.GetAnyDayStatistic(DateTime.Today);
                TermResponse<RegTotal> termRes = new TermResponse<RegTotal> { RequestType = RequestType.AnyDayStat, ResultAsync = rt };
                foreach (Tcp.Client client in Clients)
                {
                    if (client.ID.ToString().Equals(request.ClienId))
                    {
                        byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                        client.SendData(termResSerialized);
                        ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AnyDayStatTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }
        
        /// <summary>
        /// Loads the statistic list for the ISO 8601 week that contains today, and sends it to
        /// every connected client rather than only to the one that asked.
        /// </summary>
        private void AnyWeekStatTH(object reqObj)
        {
            try
            {
                // The request is cast but not used further, since the reply is not addressed to
                // one client.
                TermRequest tReq = (TermRequest)reqObj;
                List<RegTotal> weekStat = new List<RegTotal>();
                int isoWeek = Utils.GetIso8601WeekOfYear(DateTime.Today);
                DataController dc = new DataController();
                weekStat = dc.GetAnyWeekStatistic(isoWeek);
                TermResponse<RegTotal> termRes = new TermResponse<RegTotal>() { RequestType = RequestType.AnyWeekStat, ResultList = weekStat };
                foreach (Tcp.Client client in Clients)
                {
                    byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                    client.SendData(termResSerialized);
                    ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AnyWeekStatTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        private void AnyWeekStatMonthTH(object reqObj)
        {
            try
            {
                TermRequest tReq = (TermRequest)reqObj;
                // FirstWeekOfMonth uses the thread's current culture. This thread never sets one,
                // so the process default applies, unlike the register handlers that set es-AR.
                int isoWeek = Utils.FirstWeekOfMonth(DateTime.Today.Year, DateTime.Today.Month, System.Globalization.CultureInfo.CurrentCulture);
                List<RegTotal> weekStats = new List<RegTotal>();
                DataController dc = new DataController();
                // Builds four weekly totals starting from the month's first week number. Each one
                // sums the Critical, Elevated and Normal fields of the list for that week; for
                // example, a first week of 9 queries weeks 9, 10, 11 and 12.
                for (int i = 0; i < 4; i++)
                {
                    List<RegTotal> weekAux = dc.GetAnyWeekStatistic(isoWeek);
                    RegTotal regTot = new RegTotal
                    {
                        Critical = weekAux.Sum(c => c.Critical),
                        Elevated = weekAux.Sum(c => c.Elevated),
                        Normal = weekAux.Sum(c => c.Normal)
                    };
                    weekStats.Add(regTot);
                    isoWeek++;
                }
                TermResponse<RegTotal> termRes = new TermResponse<RegTotal>() { RequestType = RequestType.AnyWeekStatMonth, ResultList = weekStats };
                // Like the week handler, this sends the result to every connected client, not only
                // the sender.
                foreach (Tcp.Client client in Clients)
                {
                    byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                    client.SendData(termResSerialized);
                    ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AnyWeekStatMonthTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Builds twelve monthly totals for the current year by walking day by day from 1 January.
        /// Day statistics gather in rtList until the month changes, and then their sum becomes the
        /// entry for the month just ended.
        /// </summary>
        private void AnyWeekStatYearTH(object reqObj)
        {
            try
            {
                TermRequest tReq = (TermRequest)reqObj;
                List<RegTotal> monthStats = new List<RegTotal>();
                DataController dc = new DataController();
                DateTime dateHelper = new DateTime(DateTime.Today.Year, 1, 1);
                int monthHelper = 1;
                // Starts the running list with 1 January, because the loop below moves the date
                // forward before each lookup.
                RegTotal rtAux = dc.GetAnyDayStatistic(dateHelper);
                List<RegTotal> rtList = new List<RegTotal>
                {
                    rtAux
                };
                // Stops once twelve months are stored. For a today of 10 March, January is stored
                // on reaching 1 February and February on 1 March. On 11 March the date passes
                // today, so March gets the sum of 1 to 10 March. The list is then empty, so April
                // to December are stored as zero totals.
                while (monthStats.Count < 12)
                {
                    dateHelper = dateHelper.AddDays(1);
                    // Past today no more days are queried. The first pass stores the partial
                    // current month, and every later pass stores the sum of an empty list, which
                    // is zero.
                    if (dateHelper > DateTime.Today)
                    {
                        RegTotal regTot = new RegTotal
                        {
                            Critical = rtList.Sum(c => c.Critical),
                            Elevated = rtList.Sum(c => c.Elevated),
                            Normal = rtList.Sum(c => c.Normal)
                        };
                        monthStats.Add(new RegTotal() { Critical = regTot.Critical, Elevated = regTot.Elevated, Normal = regTot.Normal});
                        rtList.Clear();
                    }
                    else
                    {                        
                        rtAux = dc.GetAnyDayStatistic(dateHelper);
                        // Only the month number is compared, which is enough because the date
                        // never passes today while lookups are still being made in this branch.
                        if (monthHelper == dateHelper.Month)
                        {
                            rtList.Add(rtAux);
                        }
                        else
                        {
                            // On a month change the new day's statistic has already been loaded;
                            // it is added after the clear, so it starts the next month instead of
                            // closing the old one.
                            monthHelper = dateHelper.Month;
                            RegTotal regTot = new RegTotal
                            {
                                Critical = rtList.Sum(c => c.Critical),
                                Elevated = rtList.Sum(c => c.Elevated),
                                Normal = rtList.Sum(c => c.Normal)
                            };
                            monthStats.Add(new RegTotal(){ Critical = regTot.Critical, Elevated = regTot.Elevated, Normal = regTot.Normal});
                            rtList.Clear();
                            rtList.Add(rtAux);
                        }
                    }
                }
                TermResponse<RegTotal> termRes = new TermResponse<RegTotal>() { RequestType = RequestType.AnyWeekStatYear, ResultList = monthStats };
                // Sent to every connected client, like the other statistics replies.
                foreach (Tcp.Client client in Clients)
                {
                    byte[] termResSerialized = Utils.StringToBytes(Utils.ObjectToJSON(termRes));
                    client.SendData(termResSerialized);
                    ConsoleWrite(string.Format("Response sent to terminal client ({0}) -> {1}", client.ID, termRes), ConsoleColor.Yellow);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AnyWeekStatYearTH.", ex);
                ConsoleWrite("Process Client Response Error " + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// An inactivity timeout is handled like a disconnect: the client is removed with the same
        /// copy and swap, and ClientDisconnected is raised.
        /// </summary>
        private void Server_ClientInactive(Tcp.Client client)
        {
            ConsoleWrite(string.Format("MTC Terminal client ({0}) inactive time out.", client.ID));
            lock (clientsLock)
            {
                Clients = Clients.Where(c => !c.ID.Equals(client.ID)).ToList();
            }
            ConsoleWrite("Total: " + Clients.Count.ToString());
            ClientDisconnected?.Invoke(client.ID, Clients.Count);
        }
        /// <summary>
        /// Only logs the timeout; the client stays in Clients.
        /// </summary>
        private void Server_ClientRequestTimeOut(Tcp.Client client)
        {
            ConsoleWrite(string.Format("MTC Terminal client ({0}) request time out.", client.ID));
        }

        private void Server_ClientDataSent(Tcp.Client client, byte[] data)
        {

        }
        #endregion
        /// <summary>
        /// Prefixes each line with the local time in day/month/year 24-hour form and sets the
        /// colour for that line only, putting the previous colour back afterwards.
        /// </summary>
        protected void ConsoleWrite(string message, ConsoleColor color = ConsoleColor.Yellow)
        {
            ConsoleColor prev = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(string.Format(" Terminal Server {0} -> ", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")) + message);
            Console.ForegroundColor = prev;
        }
    }
}
