/*
 * Connects the service to one master, either through a TCP server built for a single client or
 * through a serial port, as the service configuration chooses. Start first runs Initialize, which
 * derives a product key from hardware identifiers and compares it with the stored key. Only when
 * the two keys match does Start listen on the TCP port or open the serial port. Received bytes are
 * passed on through DataReceived and reset a shared countdown that a background thread lowers
 * every 10 ms; when the countdown drops below zero, the master is marked Offline and
 * InactiveTimeOut fires.
 */
using Fenrilio.Virtual.TORMENEX.controllers.data;
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.enums;
using Fenrilio.Virtual.TORMENEX.interfaces;
using Fenrilio.Virtual.TORMENEX.lic;
using Fenrilio.Virtual.TORMENEX.tcp;
using Fenrilio.Virtual.TORMENEX.tcp.enums;
using Fenrilio.Virtual.TORMENEX.tcp.interfaces;
using Fenrilio.Virtual.TORMENEX.util;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Fenrilio.Virtual.TORMENEX.controllers
{
    public class MasterController : IMaster, IService
    {
        #region Fields
        private IServer server;
        private DataController dataController;
        private ServiceConfig serviceConfig;
        /// <summary>
        /// Runs MasterInactiveTimeOut, the countdown loop. A new thread is created on every Start.
        /// </summary>
        private Thread MasterInactiveTimeThread;
        /// <summary>
        /// Full inactivity period in milliseconds, converted by Start from the configured minutes.
        /// </summary>
        private int masterInactiveTimeSpan;
        /// <summary>
        /// Milliseconds left before the master counts as inactive. The timer thread lowers it and
        /// the receive handlers refill it to masterInactiveTimeSpan, so the two threads share it.
        /// </summary>
        private int masterInactiveTimeCount;
        private tcp.Client masterClient;
        private SerialPort serialPort;
        #endregion

        #region Events
        /// <summary>
        /// Arguments are the received bytes, the sender IP and the sender port. The serial path
        /// passes an empty string and -1 because a serial line has no endpoint.
        /// </summary>
        public event Action<byte[], string, int> DataReceived;
        public event Action Initialized;
        public event Action MasterConnected;
        public event Action InactiveTimeOut;
        #endregion

        #region Constructor
        /// <summary>
        /// The connection type passed in is provisional, because Initialize overwrites it from the
        /// configuration.
        /// </summary>
        public MasterController(MasterConnection masterConnection)
        {
            ConnectionType = masterConnection;
            dataController = new DataController();
        }
        #endregion

        #region Methods
        public void Initialize()
        {
            #region License Control
            // Sets ActivationCode, ProductKey and Activated. Start reads Activated after this call
            // to decide whether to open a connection.
            ManageLic();
            #endregion

            serviceConfig = dataController.GetServiceConfig();

            // The comparison is exact and case-sensitive, so any value other than "Serial",
            // including "serial" or an empty string, selects TCP.
            ConnectionType = serviceConfig.MasterConfig.MasterConnection.Equals("Serial") ?
                             MasterConnection.Serial :
                             MasterConnection.Tcp;

            MasterTcpPort = serviceConfig.MasterConfig.TcpPort;
            MasterSerialCom = serviceConfig.MasterConfig.ComPortName;

            State = ServerState.Stopped;
            Activity = MasterStates.Idle;


            switch (ConnectionType)
            {
                case MasterConnection.Tcp:
                    #region TCP-Mode Configuration
                    // The second argument is the one SlaveController fills with
                    // SlaveConfig.MaxConn. Here it is fixed at 1.
                    server = new Fenrilio.Virtual.TORMENEX.tcp.Server(AddressFamily.InterNetwork, 1);
                    server.StateChanged += Server_StateChanged;
                    server.ServerError += Server_ServerError;
                    server.ClientConnected += Server_ClientConnected;
                    server.ClientDataReceived += Server_ClientDataReceived;
                    server.ClientDataSent += Server_ClientDataSent;
                    server.ClientDisconnected += Server_ClientDisconnected;
                    server.ClientInactive += Server_ClientInactive;
                    server.ClientRequestTimeOut += Server_ClientRequestTimeOut;
                    #endregion
                    break;
                case MasterConnection.Serial:
                    #region Serial Port Configuration
                    // Opens at 9600 baud, no parity and 8 data bits. An empty or null configured
                    // name falls back to "COMM".
                    serialPort = new SerialPort(string.IsNullOrEmpty(MasterSerialCom) ? "COMM" : MasterSerialCom, 9600, Parity.None, 8);
                    serialPort.DataReceived += SerialPort_DataReceived;
                    serialPort.ErrorReceived += SerialPort_ErrorReceived;
                    #endregion
                    break;
                default:
                    break;
            }
            // Fires whether or not the license check succeeded.
            Initialized?.Invoke();
            ShowMsg("Initialized.");
        }


        public void Start()
        {
            // Each Start calls Initialize again. The configuration is re-read, the license is
            // re-checked, and a new server or serial port is built with fresh handler
            // subscriptions.
            Initialize();

            // The TCP timeouts for the master connection are taken from SlaveConfig, not
            // MasterConfig.
            int responseTimeOut = serviceConfig.SlaveConfig.ResponseTimeOut;
            int inactiveTimeOut = serviceConfig.SlaveConfig.InactiveTimeOut;

            switch (ConnectionType)
            {
                case MasterConnection.Tcp:
                    // Without activation the server is never started, so no client can connect and
                    // State stays Stopped.
                    if (Activated)
                    {
                        server?.Start(MasterTcpPort, responseTimeOut, inactiveTimeOut);
                    }
                    break;
                case MasterConnection.Serial:
                    if (Activated)
                    {
                        serialPort?.Open();
                    }
                    // Serial has no connect handshake, so the master is announced, State becomes
                    // Started and a new MasterId is issued right here. This happens even when
                    // Activated is false and the port was not opened.
                    MasterConnected?.Invoke();
                    State = ServerState.Started;
                    MasterId = Guid.NewGuid();
                    ShowMsg(string.Format("Master ({0}) Connected.", MasterId));
                    Activity = MasterStates.Idle;
                    break;
                default:
                    break;
            }

            // Converts minutes to milliseconds. For example, 5 minutes gives 5 * 1000 * 60 =
            // 300000.
            masterInactiveTimeSpan = serviceConfig.MasterConfig.InactiveTimeOut * 1000 * 60;
            masterInactiveTimeCount = masterInactiveTimeSpan;

            // The thread's loop runs only while State is Started, so it ends at once if State is
            // anything else when the thread first checks it.
            MasterInactiveTimeThread = new Thread(new ThreadStart(MasterInactiveTimeOut));
            MasterInactiveTimeThread.Start();
        }

        public void Stop()
        {
            switch (ConnectionType)
            {
                case MasterConnection.Tcp:
                    server?.Stop();
                    break;
                case MasterConnection.Serial:
                    // Setting State to Stopped below also ends the countdown loop on its next
                    // pass.
                    serialPort.Close();
                    serialPort.Dispose();
                    State = ServerState.Stopped;
                    break;
                default:
                    break;
            }
            Activity = MasterStates.Offline;
        }

        public void SendData(byte[] data)
        {
            ShowMsg(string.Format("Data sent to Master {0} ({1}) -> {2}", DateTime.Now.ToString("dd/MM/yyy HH:mm:ss"), MasterId, util.Util.BytesToString(data)));

            switch (ConnectionType)
            {
                case MasterConnection.Tcp:
                    // If GetMasterClient returns null, the null-conditional call sends nothing and
                    // raises no error.
                    server.GetMasterClient()?.SendData(data);
                    break;
                case MasterConnection.Serial:
                    // The bytes are converted to a string and written as text.
                    // SerialPort_DataReceived reverses this with StringToBytes.
                    serialPort?.Write(util.Util.BytesToString(data));
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Event Handlers
        private void Server_ServerError(string msg)
        {
        }

        /// <summary>
        /// Every state other than Stopped maps Activity to Idle.
        /// </summary>
        private void Server_StateChanged(ServerState state)
        {
            State = state;
            /* Determine if it is connected or not */
            Activity = state == ServerState.Stopped ? MasterStates.Offline : MasterStates.Idle;
        }

        /// <summary>
        /// A fresh MasterId is generated on each connection, but the log line shows the tcp
        /// client's own ID.
        /// </summary>
        private void Server_ClientConnected(tcp.Client client)
        {
            masterClient = client;
            State = ServerState.Started;
            MasterId = Guid.NewGuid();
            Activity = MasterStates.Idle;
            MasterConnected?.Invoke();
            ShowMsg(string.Format("Master ({0}) Connected.", client.ID));
        }

        /// <summary>
        /// A disconnect raises InactiveTimeOut, so listeners cannot tell it apart from an expired
        /// countdown.
        /// </summary>
        private void Server_ClientDisconnected(tcp.Client client)
        {
            Activity = MasterStates.Offline;
            InactiveTimeOut?.Invoke();
            ShowMsg(string.Format("Master ({0}) Disconnected.", client.ID));

        }
        private void Server_ClientDataReceived(tcp.Client client, byte[] buffer)
        {
            DataReceived?.Invoke(buffer, client.IP, client.Port);
            ShowMsg(string.Format("Data received from Master client {0} ({1}) -> {2}", DateTime.Now.ToString("dd/MM/yyy HH:mm:ss"), client.IP, util.Util.BytesToString(buffer)));
            // A receive refills the countdown to the full span and postpones the time-out.
            masterInactiveTimeCount = masterInactiveTimeSpan;
        }
        private void Server_ClientInactive(tcp.Client obj)
        {

        }

        private void Server_ClientRequestTimeOut(tcp.Client obj)
        {
        }

        private void Server_ClientDataSent(tcp.Client arg1, byte[] arg2)
        {
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // ReadExisting returns whatever characters are buffered at that moment, so one event
            // may carry part of a frame or several frames.
            var buffer = util.Util.StringToBytes(serialPort.ReadExisting());

            // While Waiting, the bytes are dropped without raising DataReceived, but the countdown
            // below is still refilled. Offline is revived to Idle by the arrival of data.
            switch (Activity)
            {
                case MasterStates.Idle:
                    // LastConnection is updated only on the serial path. The TCP handler never
                    // sets it.
                    LastConnection = DateTime.Now;
                    DataReceived?.Invoke(buffer, "", -1);
                    break;
                case MasterStates.Offline:
                    Activity = MasterStates.Idle;
                    LastConnection = DateTime.Now;
                    DataReceived?.Invoke(buffer, "", -1);
                    break;
                case MasterStates.Waiting:
                    break;
                default:
                    break;
            }

            masterInactiveTimeCount = masterInactiveTimeSpan;
        }

        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        { 
        }

        /// <summary>
        /// Saves the console colour and restores it after writing, so other output keeps its own
        /// colour.
        /// </summary>
        private void ShowMsg(string msg)
        {
            ConsoleColor foregroundColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(" Master Controller -> " + msg);
            Console.ForegroundColor = foregroundColor;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Set only by GenerateProductKey.
        /// </summary>
        public bool Activated { get; private set; }
        public Guid MasterId { get; private set; }
        public string MasterSerialCom { get; private set; }
        public int MasterTcpPort { get; private set; }
        public bool Connected { get; private set; }
        public MasterConnection ConnectionType { get; private set; }
        /// <summary>
        /// Publicly settable, and also written by the handlers and the timer thread.
        /// </summary>
        public MasterStates Activity { get; set; }
        public DateTime LastConnection { get; private set; }
        public ServerState State { get; private set; }
        /// <summary>
        /// Subtracts 10 ms every 10 ms of sleep. With a span of 60000, about 6000 passes bring the
        /// count to exactly 0. It is then pushed to -1, and the same pass fires the time-out and
        /// parks the count at 0. A parked 0 fails the "&gt; 0" guard, so the event fires once per
        /// expiry until a receive refills the count. A span that is not a multiple of 10, such as
        /// 15, goes 15, 5, -5 and trips directly. A span of 0 never fires.
        /// </summary>
        private void MasterInactiveTimeOut()
        {
            while (State.Equals(ServerState.Started))
            {
                if (masterInactiveTimeCount > 0)
                {
                    // Atomic, so a refill by a receive thread in between is not overwritten.
                    if (Interlocked.Add(ref masterInactiveTimeCount, -10) == 0)
                    {
                        // An exact zero would never satisfy the "< 0" test, so it is nudged to -1
                        // to trigger the time-out.
                        Interlocked.Decrement(ref masterInactiveTimeCount);
                    }
                }
                if (masterInactiveTimeCount < 0)
                {
                    masterInactiveTimeCount = 0;
                    Activity = MasterStates.Offline;
                    InactiveTimeOut?.Invoke();
                }
                Thread.Sleep(10);
            }
        }
        #endregion

        public string ActivationCode { get; private set; }

        public string ProductKey { get; private set; }

        protected void ManageLic()
        {
            // Used only when GetProcessorId throws, because the catch below swallows that
            // exception. The HDD and MAC lookups that follow are not guarded.
            string processorId = "BFEBFBFF000306C3";

            try
            {
                processorId = HwInfo.GetProcessorId();
            }
            catch { }
            string hddSerialNo = HwInfo.GetHDDSerialNo();
            string macAddress = HwInfo.GetMACAddress();


            // Builds six hyphen-joined groups: the first four processor characters, the last four
            // of the HDD serial, the last four of the MAC, the last four processor characters, the
            // first four of the HDD serial and the first four of the MAC. Each source string needs
            // at least four characters, or Substring throws ArgumentOutOfRangeException.
            string code = $"{processorId.Substring(0, 4)}-{hddSerialNo.Substring(hddSerialNo.Length - 4, 4)}-{macAddress.Substring(macAddress.Length - 4, 4)}-{processorId.Substring(processorId.Length - 4, 4)}-{hddSerialNo.Substring(0, 4)}-{macAddress.Substring(0, 4)}";
            code = code.ToUpper();

            ActivationCode = code;
            GenerateProductKey(code);
        }

        /// <summary>
        /// The way to make key
        /// </summary>
        public void GenerateProductKey(string code)
        {
            // The activation code is encrypted to Base64 and then hashed with SHA-256 to give the
            // product key.
            string encrypted = CryptoGen.EncryptToBase64String(code);

            using (SHA256 sha256 = SHA256.Create())
            {
                string codehash = HashGen.GetHash(sha256, encrypted);

                ProductKey = codehash;
            }

            // The stored key is compared with ProductKey using an exact, case-sensitive string
            // comparison, and only a match sets Activated.
            var activationKey = dataController.GetProductKey();

            /*If the id of your computer is given to the business, it is equal to the key of your computer*/

            Activated = activationKey.Equals(ProductKey);
        }
    }
}
