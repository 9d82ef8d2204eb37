/*
 * Runs the client side of the service in one of two configured modes. In mode 2 it joins the hub
 * through the ClientController singleton. In mode 3 it builds a terminal server for local requests
 * and marks the local service connected. Both modes share a one-second master request timer and a
 * serial port opened in Start with fixed line settings. Initialize must run before Start, which
 * connects or loads the registered devices, opens the port and starts the timer and terminal
 * server; Stop releases them again.
 */
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data.model.enums;
using fenrilio.mtc.core.controllers.tcp;
using fenrilio.mtc.core.controllers.tcp.client;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.server;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.interfaces;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.service.enums;
using fenrilio.mtc.core.tcp;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;
using System.IO.Ports;

namespace fenrilio.mtc.core.service.client
{
    public class MtcClient : MtcClientBase, IMtcClient
    {
        #region properties
        /// <summary>
        /// The shared client is created lazily on first access, and the stored instance is cast
        /// back to MtcClient.
        /// </summary>
        public static MtcClient Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MtcClient();
                }
                return (MtcClient)instance;
            }
        }
        #endregion properties

        #region constructor
        public MtcClient() : base()
        {
            State = ServiceState.Stopped;
            dataController = new DataController();
            // Both device lists start empty. When the mode is not 2, RegDevices is filled from the
            // data controller in Start.
            RegDevices = new List<Device>();
            localDevices = new List<Device>();
        }
        #endregion constructor

        #region main methods
        public void Initialize()
        {
            // read config
            Configuration.SetConfiguration();
            Configuration = Configuration.Read();

            // init last register
            LastRegister = new Person();

            // si modo de operación es switch
            if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
            {
                // conecta con el hub
                ClientController = ClientController.Instance;

                // eventos (removed first, so an Initialize after Stop does not attach them twice)
                ClientController.DataSent -= ClientController_DataSent;
                ClientController.DataSent += ClientController_DataSent;
                ClientController.DataReceived -= ClientController_DataReceived;
                ClientController.DataReceived += ClientController_DataReceived;
                ClientController.Connected -= ClientController_Connected;
                ClientController.Connected += ClientController_Connected;
                ClientController.Disconnected -= ClientController_Disconnected;
                ClientController.Disconnected += ClientController_Disconnected;

                // Events are wired before ClientController.Initialize, but the actual connection
                // is only made later in Start.
                ClientController.Initialize();
            }

            // Local status is reset in every mode, but only mode 3 marks the local service
            // connected before SetLocalStatus writes it.
            dataController.ResetLocalStatus();
            // set connected mode on loc_serv table
            if (Configuration.ServiceMode.Equals((int)ConnectionMode.Standalone))
            {
                CurLocalStatus.LocServStatus = LocServSt.connected;
            }

            SetLocalStatus();

            // master request timer, cada 1 segundo
            MtcMasterRequestTimer = new Timer();
            // The timer is only created here. Start starts it, and its Elapsed handler then fires
            // every 1000 ms.
            MtcMasterRequestTimer.Interval = 1000;
            MtcMasterRequestTimer.Elapsed += MtcMasterRequestTimer_Elapsed;

            // request intervalo de peticiones en milisegundos
            RequestInterval = Configuration.DeviceConfig.RequestInterval;
            // Configured intervals below 600 ms are raised to 600. For example, 250 becomes 600
            // while 1500 is kept.
            if (RequestInterval < 600)
            {
                RequestInterval = 600;
            }

            // verifica el modo de operación
            if (Configuration.ServiceMode.Equals((int)ConnectionMode.Standalone))
            {
                // inicializa el servidor para las petiones LOCALES (health chck - local registers request)

                terminalServer = new TerminalServerController(ComPort);
                terminalServer.LocalRequestSent += TerminalServer_LocalRequestSent;
                terminalServer.ParametrizedLocalRequestSent += TerminalServer_ParametrizedLocalRequestSent;
                terminalServer.Initialize();
            }

            State = ServiceState.Stopped;
        }

        public void Start()
        {
            if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
            {
                client = ClientController?.Connect();
                // No hub yet: keep trying, as after a lost connection.
                if (client == null)
                {
                    ClientController_Disconnected(null);
                }
            }
            else
            {
                // In any mode other than 2, RegDevices is loaded from the stored device list
                // instead of connecting to a hub; a Start after Stop loads it afresh.
                List<Device> DevicesList = dataController.GetDeviceList();
                localDevices.Clear();
                RegDevices.Clear();
                RegDevices.AddRange(DevicesList);
                firstLoop = true;
            }

            // The serial port is opened in every mode. If it is missing or cannot be opened, the
            // error is logged and printed, but Start still starts the timer and terminal server
            // and reports Started.
            try
            {
                string DevicePort = Configuration.DeviceConfig.DevicePort;

                ComPort = new SerialPort(DevicePort);
                // Line settings are fixed at 9600 baud, 8 data bits, no parity, one stop bit and
                // no handshake, with RTS raised. Only the port name comes from configuration.
                ComPort.BaudRate = 9600;
                ComPort.Parity = Parity.None;
                ComPort.StopBits = StopBits.One;
                ComPort.DataBits = 8;
                ComPort.Handshake = Handshake.None;
                ComPort.RtsEnable = true;

                ComPort.Open();
            }
            catch (Exception ex)
            {
                // write error on log
                Log.WriteIfExists("Error: MtcClient. Start. ", ex);
                ConsoleWrite(String.Format("Error: Serial Port ({0}) is not available or not exist.", Configuration.DeviceConfig.DevicePort), ConsoleColor.Red);
            }

            MtcMasterRequestTimer?.Start();
            terminalServer?.Start();

            State = ServiceState.Started;
        }

        public void Stop()
        {
            ClientController?.Disconnect();
            // The client reference is dropped and ComPort is closed, disposed and set to null, so
            // the next Start builds a fresh port.
            client = null;

            ComPort?.Close();
            ComPort?.Dispose();
            ComPort = null;

            CloseTimers();
            terminalServer?.Stop();

            State = ServiceState.Stopped;
        }

        /// <summary>
        /// These overrides route the base class hooks to the public Stop and Start, so both paths
        /// run the same steps.
        /// </summary>
        protected override void StopMtcClient()
        {
            Stop();
        }
        protected override void StartMtcClient()
        {
            Start();
        }
        #endregion main methods
    }
}
