/*
 * Runs a TCP server for slave connections, built with SlaveConfig.MaxConn, and keeps a list of the
 * connected clients. Initialize must run before Start, because Start reads the configuration that
 * Initialize loads and the handlers update the Slaves list that Initialize creates. Each change to
 * the list is reported through ClientConnected or ClientDisconnected with the client id and the
 * new count. Received bytes are passed on through DataReceived together with the client's id, IP
 * and port.
 */
using Fenrilio.Virtual.TORMENEX.controllers.data;
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.tcp;
using Fenrilio.Virtual.TORMENEX.tcp.enums;
using Fenrilio.Virtual.TORMENEX.interfaces;
using Fenrilio.Virtual.TORMENEX.tcp.interfaces;
using Fenrilio.Virtual.TORMENEX.util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace Fenrilio.Virtual.TORMENEX.controllers
{
    public class SlaveController : IService
    {
        #region Fields
        private DataController dataController;
        private ServiceConfig serviceConfig;
        private IServer server;
        #endregion

        #region Events
        public event Action<byte[], Guid, string, int> DataReceived;
        public event Action<Guid, int> ClientConnected;
        public event Action<Guid, int> ClientDisconnected;
        #endregion

        #region Constructor
        public SlaveController()
        {
            // State stays Stopped until the server reports a change through Server_StateChanged.
            State = ServerState.Stopped;
            dataController = new DataController();
        }
        #endregion

        #region Methods
        public void Initialize()
        {
            serviceConfig = dataController.GetServiceConfig();

            server = new Fenrilio.Virtual.TORMENEX.tcp.Server(AddressFamily.InterNetwork,
                                                serviceConfig.SlaveConfig.MaxConn);
            server.StateChanged += Server_StateChanged;
            server.ServerError += Server_ServerError;
            server.ClientConnected += Server_ClientConnected;
            server.ClientDataReceived += Server_ClientDataReceived;
            server.ClientDataSent += Server_ClientDataSent;
            server.ClientDisconnected += Server_ClientDisconnected;
            server.ClientInactive += Server_ClientInactive;
            server.ClientRequestTimeOut += Server_ClientRequestTimeOut;
            // A new empty list is created on every Initialize, dropping any clients tracked
            // before.
            Slaves = new List<tcp.Client>();
            ShowMsg("Initialized.");
        }

        public void Start()
        {
            int port = serviceConfig.SlaveConfig.TcpPort;
            int responseTimeOut = serviceConfig.SlaveConfig.ResponseTimeOut;
            int inactiveTimeOut = serviceConfig.SlaveConfig.InactiveTimeOut;
            if (server != null)
            {
                server.Start(port, responseTimeOut, inactiveTimeOut);
                // The port is logged only when a server exists.
                ShowMsg($"(Port:{port}) Listen...");
            }
        }

        public void Stop()
        {
            server?.Stop();
        }
        #endregion

        #region Event Handlers
        private void Server_ServerError(string msg)
        {
        }

        private void Server_StateChanged(ServerState state)
        {
            State = state;
        }

        private void Server_ClientConnected(tcp.Client client)
        {
            // No duplicate check is made, so the same client added twice would be counted twice.
            Slaves.Add(client);
            ShowMsg(string.Format("Slave client ({0}) connected.", client.ID));
            ShowMsg("Total: " + Slaves.Count);
            ClientConnected?.Invoke(client.ID, Slaves.Count);
        }

        private void Server_ClientDisconnected(tcp.Client tcpClient)
        {
            ShowMsg(string.Format("Slave client ({0}) disconnected.", tcpClient.ID));
            // When no client matches, Find returns null and Remove returns false. The list and
            // count stay unchanged, but ClientDisconnected still fires.
            tcp.Client removeClient = Slaves.Find(c => c.ID.Equals(tcpClient.ID));
            Slaves.Remove(removeClient);
            ShowMsg("Total: " + Slaves.Count);
            ClientDisconnected?.Invoke(tcpClient.ID, Slaves.Count);
        }
        private void Server_ClientDataReceived(tcp.Client client, byte[] buffer)
        {
            ShowMsg(string.Format("Data received from Slave client ({0}) -> {1}", client.ID, Util.BytesToString(buffer)));
            DataReceived?.Invoke(buffer, client.ID, client.IP, client.Port);
        }
        /// <summary>
        /// An inactivity time-out is handled exactly like a disconnect: the client is dropped from
        /// the list and ClientDisconnected is raised.
        /// </summary>
        private void Server_ClientInactive(tcp.Client tcpClient)
        {
            ShowMsg(string.Format("Slave client ({0}) inactive time out.", tcpClient.ID));
            tcp.Client removeClient = Slaves.Find(c => c.ID.Equals(tcpClient.ID));
            Slaves.Remove(removeClient);
            ShowMsg("Total: " + Slaves.Count);
            ClientDisconnected?.Invoke(tcpClient.ID, Slaves.Count);
        }

        private void Server_ClientRequestTimeOut(tcp.Client obj)
        {
            // A request time-out is only logged, and the client stays in Slaves.
            ShowMsg(string.Format("Slave client ({0}) request time out.", obj.ID));
        }

        private void Server_ClientDataSent(tcp.Client arg1, byte[] arg2)
        {
        }
        /// <summary>
        /// Saves the console colour, writes in yellow, and restores the saved colour afterwards.
        /// </summary>
        private void ShowMsg(string msg)
        {
            ConsoleColor foregroundColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(" Slave Controller -> " + msg);
            Console.ForegroundColor = foregroundColor;
        }
        #endregion

        #region Properties
        public ServerState State { get; private set; }
        public List<tcp.Client> Slaves { get; private set; }
        #endregion
    }
}
