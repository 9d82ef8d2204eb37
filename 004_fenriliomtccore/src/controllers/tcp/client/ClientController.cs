/*
 * Manages one outgoing TCP connection for the rest of the program. Initialize reads the
 * configuration once and must run before either Connect overload, which otherwise returns null.
 * Connect resolves the host and tries each resolved address until a socket connects. It wraps that
 * socket in a Client carrying the configured request and inactivity timeouts, and passes that
 * client's sent, received and disconnected events on through this controller's own events.
 * SendData and Disconnect act only on the most recently connected client, and IsConnected follows
 * its connect and disconnect events.
 */
using System;
using System.Net;
using System.Net.Sockets;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.interfaces;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.service.enums;
using fenrilio.mtc.core.tcp;

namespace fenrilio.mtc.core.controllers.tcp.client
{
    public class ClientController : IClientController
    {
        /// <summary>
        /// Created lazily by Instance; the public constructor still lets callers build separate
        /// controllers that share no state with this one.
        /// </summary>
        private static ClientController instance;
        /// <summary>
        /// Holds only the latest connection; each successful Connect replaces it and closes the
        /// one it replaces, so SendData and Disconnect always target the newest client.
        /// </summary>
        private fenrilio.mtc.core.tcp.Client client;
        private Configuration configuration;
        /// <summary>
        /// Stays false until the configuration is read; both Connect overloads check it and return
        /// null while it is false.
        /// </summary>
        private bool initialized;

        public event Action<fenrilio.mtc.core.tcp.Client> Connected;
        public event Action<fenrilio.mtc.core.tcp.Client> Disconnected;
        public event Action<fenrilio.mtc.core.tcp.Client, byte[]> DataReceived;
        public event Action<fenrilio.mtc.core.tcp.Client, byte[]> DataSent;

        public bool IsConnected { get; private set; }

        public static ClientController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ClientController();
                }
                return instance;
            }
        }

        /// <summary>
        /// Copied onto every Client that is created; it is 100 by default and becomes 500 after
        /// Initialize in client mode.
        /// </summary>
        private int WaitTimeForMoreData = 100;
        public ClientController()
        {
            initialized = false;
        }

        public void Initialize()
        {
            try
            {
                // If reading fails, the exception is logged and initialized stays false, so later
                // Connect calls return null without touching the network.
                this.configuration = Configuration.Read();
                if (this.configuration.ServiceMode == (int)ConnectionMode.Client)
                {
                    this.WaitTimeForMoreData = 500;
                }
                initialized = true;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: ClientController. Initialize." + ex.Message);
            }
        }

        public Client Connect()
        {
            try
            {
                if (initialized)
                {
                    var server = this.configuration.ServerConfig.Host;
                    var port = this.configuration.ServerConfig.TcpPort;
                    var requestTimeOut = this.configuration.ServerConfig.RequestTimeOut;
                    var inactiveTimeOut = this.configuration.ServerConfig.InactiveTimeOut;
                    // ConnectSocket returns null when no resolved address accepts, and the method
                    // then falls through to return null.
                    var socket = ConnectSocket(server, port);
                    if (socket != null)
                    {
                        var oldClient = this.client;
                        this.client = new Client(socket, requestTimeOut, inactiveTimeOut);
                        oldClient?.Disconnect();
                        this.client.WaitTimeForMoreData = this.WaitTimeForMoreData;
                        // Removing each handler before adding it keeps a handler from being
                        // attached twice to the same client.
                        this.client.DataReceived -= Client_DataReceived;
                        this.client.DataReceived += Client_DataReceived;
                        this.client.DataSent -= Client_DataSent;
                        this.client.DataSent += Client_DataSent;
                        this.client.Disconnected -= Client_Disconnected;
                        this.client.Disconnected += Client_Disconnected;
                        // Connected fires before IsConnected is set, so a handler that reads
                        // IsConnected during the event still sees the previous value.
                        Connected?.Invoke(this.client);
                        IsConnected = true;
                        return this.client;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: ClientController. Connect", ex);
            }
            return null;
        }

        /// <summary>
        /// Works like the parameterless Connect, except that the caller supplies the host and port;
        /// the timeouts still come from configuration.
        /// </summary>
        public Client Connect(string host, int port)
        {
            try
            {
                if (initialized)
                {
                    var requestTimeOut = this.configuration.ServerConfig.RequestTimeOut;
                    var inactiveTimeOut = this.configuration.ServerConfig.InactiveTimeOut;
                    var socket = ConnectSocket(host, port);
                    if (socket != null)
                    {
                        var oldClient = this.client;
                        this.client = new Client(socket, requestTimeOut, inactiveTimeOut);
                        oldClient?.Disconnect();
                        this.client.WaitTimeForMoreData = this.WaitTimeForMoreData;
                        this.client.DataReceived -= Client_DataReceived;
                        this.client.DataReceived += Client_DataReceived;
                        this.client.DataSent -= Client_DataSent;
                        this.client.DataSent += Client_DataSent;
                        this.client.Disconnected -= Client_Disconnected;
                        this.client.Disconnected += Client_Disconnected;
                        Connected?.Invoke(this.client);
                        IsConnected = true;
                        return this.client;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: ClientController. Connect", ex);
            }
            return null;
        }

        /// <summary>
        /// Neither the client field nor IsConnected is changed here; IsConnected becomes false only
        /// when the client raises Disconnected.
        /// </summary>
        public void Disconnect()
        {
            if (this.client != null)
            {
                this.client.Disconnect();
            }
        }

        /// <summary>
        /// Returns false when there is no client or when the send throws; otherwise it returns the
        /// client's own result.
        /// </summary>
        public bool SendData(byte[] data)
        {
            var dataSent = false;
            if (this.client != null)
            {
                try
                {
                    dataSent = this.client.SendData(data);
                }
                catch (Exception ex)
                {
                    Log.WriteIfExists("Error: ClientController. SendData.", ex);
                }
            }
            return dataSent;
        }

        /// <summary>
        /// Tries every address the host resolves to, for example both an IPv4 and an IPv6 address,
        /// creating a socket of the matching address family for each. The first one that connects
        /// is returned, and the sockets of failed attempts are closed.
        /// </summary>
        private Socket ConnectSocket(string server, int port)
        {
            Socket socket = null;

            // An exception from name resolution is not caught here, so it reaches the catch block
            // in the calling Connect, which logs it and returns null.
            foreach (var tempAddress in Dns.GetHostEntry(server).AddressList)
            {
                var endPoint = new IPEndPoint(tempAddress, port);
                var tempSocket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    tempSocket.Connect(endPoint);
                }
                catch
                {
                    tempSocket.Close();
                    continue;
                }

                if (tempSocket.Connected)
                {
                    socket = tempSocket;
                    break;
                }
                else
                {
                    tempSocket.Close();
                    continue;
                }
            }
            return socket;
        }

        private void Client_DataSent(fenrilio.mtc.core.tcp.Client client, byte[] data)
        {
            DataSent?.Invoke(client, data);
        }

        private void Client_DataReceived(fenrilio.mtc.core.tcp.Client client, byte[] data)
        {
            DataReceived?.Invoke(client, data);
        }

        /// <summary>
        /// Clears IsConnected before forwarding the event, so subscribers already see the
        /// disconnected state. A client that a later Connect replaced is no longer this
        /// controller's connection, and its end is not passed on.
        /// </summary>
        private void Client_Disconnected(fenrilio.mtc.core.tcp.Client client)
        {
            if (client != this.client)
                return;
            IsConnected = false;
            Disconnected?.Invoke(client);
        }
    }
}
