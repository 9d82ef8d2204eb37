using fenrilio.mtc.core.tcp.interfaces;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace fenrilio.mtc.core.tcp
{
    public class Server : IServer
    {
        private const int DEFAULT_MAX_CONNECTIONS = 100;

        int requestTimeOut;
        int maxConnections;
        AddressFamily addressFamily;
        int inactiveTimeOut;
        Socket server;
        int serverPort;
        int port = 0;
        core.enums.ServiceState state;
        bool lookForConnections;
        Thread AcceptConnectionTh;
        Thread thProcessConnections;
        List<Client> clientList;
        Mutex acceptMutex;
        Queue<Socket> buffer;
        Mutex queueMutex = new Mutex();

        public event Action<core.enums.ServiceState> StateChanged;
        public event Action<string> ServerError;
        public event Action<Client> ClientConnected;
        public event Action<Client> ClientDisconnected;
        public event Action<Client> ClientRequestTimeOut;
        public event Action<Client> ClientInactive;
        public event Action<Client, byte[]> ClientDataReceived;
        public event Action<Client, byte[]> ClientDataSent;

        public core.enums.ServiceState State
        {
            get { return state; }
        }

        public Server(AddressFamily addressFamily = AddressFamily.InterNetwork, int maxConnections = DEFAULT_MAX_CONNECTIONS)
        {
            this.clientList = new List<Client>();
            this.state = core.enums.ServiceState.Stopped;
            this.acceptMutex = new Mutex();
            this.buffer = new Queue<Socket>();
            this.lookForConnections = true;
            this.inactiveTimeOut = 0;
            this.requestTimeOut = 0;
            this.maxConnections = maxConnections;
            this.addressFamily = addressFamily;
        }

        public void Start(int port, int clientRequestTimeOut, int clientInactiveTimeOut)
        {
            if (this.state == core.enums.ServiceState.Started)
                return;

            lock (clientList)
                this.clientList.Clear();

            try
            {
                Socket newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                newSocket.Bind(new IPEndPoint(IPAddress.Any, port));
                newSocket.Listen(maxConnections);

                this.server = newSocket;
                this.serverPort = port;
                this.state = core.enums.ServiceState.Started;
                this.lookForConnections = true;
                this.inactiveTimeOut = clientInactiveTimeOut;
                this.requestTimeOut = clientRequestTimeOut;

                this.AcceptConnectionTh = new Thread(AcceptConnection);
                this.AcceptConnectionTh.Start();

                this.thProcessConnections = new Thread(ProcessConnections);
                this.thProcessConnections.Start();

                newSocket.BeginAccept(AsyncAcceptConnection, newSocket);

                StateChanged?.Invoke(this.state);
            }
            catch (Exception ex)
            {
                this.RaiseServerError(ex.Message);
            }
        }

        public void Stop()
        {
            if (this.state == core.enums.ServiceState.Stopped)
                return;

            Thread th = new Thread(new ThreadStart(this.OnServerStopTh));
            th.Start();
            th.Join();

            this.state = core.enums.ServiceState.Stopped;
            this.AcceptConnectionTh.Join();

            StateChanged?.Invoke(this.state);
        }

        private void OnServerStopTh()
        {
            this.port = 0;
            this.inactiveTimeOut = 0;
            this.requestTimeOut = 0;
            List<Client> clients;
            lock (clientList)
                clients = new List<Client>(clientList);
            foreach (Client client in clients)
            {
                ((IClient)client).Disconnect();
            }
            server?.Close();
        }

        private void AcceptConnection()
        {
            try
            {
                while (state == core.enums.ServiceState.Started)
                {
                    if (lookForConnections)
                    {
                        lookForConnections = false;
                        acceptMutex.WaitOne();
                        try
                        {
                            server?.BeginAccept(new AsyncCallback(AsyncAcceptConnection), server);
                        }
                        finally
                        {
                            // also when Stop has already closed the socket
                            acceptMutex.ReleaseMutex();
                        }
                    }
                    Thread.Sleep(1);
                }
            }
            catch (AbandonedMutexException)
            {
                Console.WriteLine("Sever accept connections disposed!!"); ;
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("Sever socket is disposed!!"); ;
            }
        }

        public void AsyncAcceptConnection(IAsyncResult ar)
        {
            try
            {
                // An accept that ends with an error (Stop closed the socket) throws here, before the queue is taken.
                Socket sck = ((Socket)ar.AsyncState).EndAccept(ar);
                queueMutex.WaitOne();
                buffer.Enqueue(sck);
                queueMutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                log.Log.WriteIfExists("Enqueue connection fail!", ex);
                Console.WriteLine("Enqueue connection fail!");
            }
        }

        void ProcessConnections()
        {
            do
            {
                // One client that fails (a peer that resets as soon as it connects) does not end the processing of the others.
                try
                {
                    queueMutex.WaitOne();
                    Socket queued = buffer.Count > 0 ? buffer.Dequeue() : null;
                    queueMutex.ReleaseMutex();
                    if (queued != null)
                    {
                        lookForConnections = true;
                        var client = new Client(queued, requestTimeOut, inactiveTimeOut);
                        client.Disconnected += Client_Disconnected;
                        client.DataReceived += Client_DataReceived;
                        client.DataSent += Client_DataSent;
                        client.RequestTimeOut += Client_RequestTimeOut;
                        client.InactiveTimeOut += Client_InactiveTimeOut;
                        lock (clientList)
                            clientList.Add(client);
                        ClientConnected?.Invoke(client);
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Process socket client fail!" + ex.Message);
                    log.Log.WriteIfExists("Process socket client fail!", ex);

                }
                Thread.Sleep(1);
            } while (state == core.enums.ServiceState.Started);
        }

        void Client_DataSent(Client client, byte[] data)
        {
            ClientDataSent?.Invoke(client, data);
        }
        void Client_DataReceived(Client client, byte[] data)
        {
            ClientDataReceived?.Invoke(client, data);
        }
        void Client_Disconnected(Client client)
        {
            Thread th = new Thread(this.ClientDisconnectedTh);
            th.Start(client);
            th.Join();
        }
        private void ClientDisconnectedTh(object obj)
        {
            try
            {
                Client client = (Client)obj;
                if (client != null)
                {
                    if (clientList != null)
                    {
                        lock (clientList)
                        {
                            int count = clientList.Count;
                            int index = -1;
                            for (int i = 0; i < count; i++)
                            {
                                if (clientList[i].IP == client.IP && clientList[i].Port == client.Port)
                                {
                                    index = i;
                                    break;
                                }
                            }
                            if (index != -1)
                            {
                                clientList.RemoveAt(index);
                            }
                        }

                        ClientDisconnected?.Invoke(client);
                    }
                    else
                    {
                        this.clientList = new List<Client>();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Log.WriteIfExists("Error: Server. ClientDisconnectedTh (client is null) ", ex);
            }
        }
        void Client_InactiveTimeOut(Client client)
        {
            ClientInactive?.Invoke(client);
        }
        void Client_RequestTimeOut(Client client)
        {
            ClientRequestTimeOut?.Invoke(client);
        }
        protected void RaiseServerError(string message)
        {
            ServerError?.Invoke(message);
        }
    }
}
