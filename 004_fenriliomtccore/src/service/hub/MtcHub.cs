/*
 * Runs the hub side of the service: a TCP server that accepts terminal connections, plus a
 * terminal server controller. Both are driven through the Initialize, Start and Stop sequence.
 * Initialize reads configuration, builds both components, wires their events to handler methods
 * and records the local service as connected. Start then listens on the configured port, and Stop
 * shuts both down. State only becomes Started in Start, so Initialize must run once before Start.
 */
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model.enums;
using fenrilio.mtc.core.controllers.tcp;
using fenrilio.mtc.core.controllers.tcp.client;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.server;
using fenrilio.mtc.core.interfaces;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.tcp;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;

namespace fenrilio.mtc.core.service.hub
{
    public class MtcHub : MtcHubBase, IMtcHub
    {
        #region properties
        /// <summary>
        /// The single hub is created lazily on first access, and the shared instance field is cast
        /// back to MtcHub on every read.
        /// </summary>
        public static MtcHub Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MtcHub();
                }
                return (MtcHub)instance;
            }
        }

        #endregion properties

        #region constructor
        public MtcHub() : base()
        {
            // estado inicial
            State = ServiceState.Stopped;

            // objeto database controller
            dataController = new DataController();
        }
        #endregion constructor

        #region interface

        public void Initialize()
        {
            // read configuration
            Configuration.SetConfiguration();
            // Configuration is loaded before the server is built because MaxConn, and later the
            // port and timeouts read in Start, all come from it.
            this.configuration = Configuration.Read();

            // server
            server = new Server(AddressFamily.InterNetwork, configuration.ServerConfig.MaxConn);
            // Handlers are attached before Start begins listening, so connection, data, inactivity
            // and request timeout events from the first client are not missed.
            server.StateChanged += Server_StateChanged;
            server.ServerError += Server_ServerError;
            server.ClientConnected += Server_ClientConnected;
            server.ClientDataReceived += Server_ClientDataReceived;
            server.ClientDataSent += Server_ClientDataSent;
            server.ClientDisconnected += Server_ClientDisconnected;
            server.ClientInactive += Server_ClientInactive;
            server.ClientRequestTimeOut += Server_ClientRequestTimeOut;

            // client devices list
            ClientDevices = new List<Client>();

            // terminal server
            terminalServer = new TerminalServerController();
            terminalServer.RequestSent += TerminalServer_RequestSent;
            terminalServer.ParametrizedRequestSent += TerminalServer_ParametrizedRequestSent;
            terminalServer.Initialize();

            // Local status is reset first and only then marked connected, so SetLocalStatus writes
            // a status that starts from a reset state for this run.
            dataController.ResetLocalStatus();
            CurLocalStatus.LocServStatus = LocServSt.connected;
            SetLocalStatus();

            // set RTC hasn't been updated yet
            rtcSynchronized = false;

            // Initialize leaves the service Stopped, and only Start moves it to Started.
            State = ServiceState.Stopped;
            ConsoleWrite("Initialized.", ConsoleColor.Yellow);
        }

        public void Start()
        {
            // Port and both timeouts come from the configuration loaded in Initialize, so Start
            // depends on Initialize having run first.
            int port = configuration.ServerConfig.TcpPort;
            int reqTimeOut = configuration.ServerConfig.RequestTimeOut;
            int inactiveTimeOut = configuration.ServerConfig.InactiveTimeOut;

            if (server != null)
            {
                server.Start(port, reqTimeOut, inactiveTimeOut);
                ConsoleWrite(String.Format("(Port:{0}) Listen...", port), ConsoleColor.Yellow);
            }

            terminalServer?.Start();

            State = ServiceState.Started;
        }

        public void Stop()
        {
            // Null-conditional calls let Stop run even when a component was never created, and
            // State is set to Stopped either way.
            server?.Stop();
            terminalServer?.Stop();

            State = ServiceState.Stopped;
            ConsoleWrite("Stopped.", ConsoleColor.Yellow);
        }

        #endregion interface
    }
}
