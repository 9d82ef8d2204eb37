using Fenrilio.Virtual.TORMENEX.tcp.interfaces;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenrilio.Virtual.TORMENEX.tcp.enums;
using System.Collections.Generic;

namespace Fenrilio.Virtual.TORMENEX.tcp
{
    public class Server : IServer
    {
        // Constantes
        private const int DEFAULT_MAX_CONNECTIONS = 100;
        // Eventos
        public event Action<ServerState> StateChanged;
        public event Action<string> ServerError;
        public event Action<Client> ClientConnected;
        public event Action<Client> ClientDisconnected;
        public event Action<Client> ClientRequestTimeOut;
        public event Action<Client> ClientInactive;
        public event Action<Client, byte[]> ClientDataReceived;
        public event Action<Client, byte[]> ClientDataSent;
        // Atributos (propiedades)
        /// <summary>
        /// Maxima cantidad de conexiones.
        /// </summary>
        private int nMaxConnections;
        /// <summary>
        /// Familia de direcciones IP (B, A, C, D, Multicast)
        /// </summary>
        private AddressFamily AddressBitFamily;
        /// <summary>
        /// Punto de conexión de acceso.
        /// </summary>
        private Socket SocketHost;
        /// <summary>
        /// Número de puerto.
        /// </summary>
        private int m_nPort;
        /// <summary>
        /// Cantidad de conexiones activas.
        /// </summary>
        private int ActiveConnections;
        /// <summary>
        /// Timeout para solicitudes recibidas
        /// </summary>
        private int RequestTimeOut;
        /// <summary>
        /// Timeout para Cliente (master) inactivo
        /// </summary>
        private int InactiveTimeOut;
        /// <summary>
        /// Estado del Servidor: Iniciado o Detenido.
        /// </summary>
        private ServerState ServerStatus;
        /// <summary>
        /// Permite iniciar la aceptación de la siguiente conexión.
        /// </summary>
        private bool AcceptNext;
        /// <summary>
        /// Hilo principal de escucha del Listened de Conexiones de Clientes.
        /// </summary>
        private Thread ListenConnections;
        /// <summary>
        /// Hilo para procesar las conexiones de los clientes
        /// </summary>
        private Thread ProcessClients;
        /// <summary>
        /// Lista de clientes conectados
        /// </summary>
        private List<Client> Clients;
        // Thread signal.
        private Mutex MutexListen;
        /// <summary>
        /// Lista para almacenar y procesar peticiones de conexiones de clientes (masters).
        /// </summary>
        private Queue<Socket> ProcessingQueue;
        private Mutex QueueMutex = new Mutex();

        /// <summary>
        /// Eventos privados
        /// </summary>
        protected void RaiseServerError(string message)
        {
            ServerError?.Invoke(message);
        }

        /// <summary>
        /// Clase para manejar conexiones TCP/IP.
        /// </summary>
        /// <param name="addressFamily">Familia de direcciones IP (B, A, C, D, Multicast)</param>
        /// <param name="maxConnections">Maxima cantidad de conexiones</param>
        public Server(AddressFamily addressFamily = AddressFamily.InterNetwork, int maxConnections = DEFAULT_MAX_CONNECTIONS)
        {
            // Cantidad de conexiones iniciales.
            this.ActiveConnections = 0;
            this.Clients = new List<Client>();
            // Estado inicial del servidor.
            this.ServerStatus = ServerState.Stopped;
            // Mutex
            this.MutexListen = new Mutex();
            // Lista para procesar conexiones concurrentes.
            this.ProcessingQueue = new Queue<Socket>();
            // Permitir aceptar la siguiente conexión.
            this.AcceptNext = true;
            this.InactiveTimeOut = 0;
            this.RequestTimeOut = 0;
            this.nMaxConnections = maxConnections;
            this.AddressBitFamily = addressFamily;
        }

        /// <summary>
        /// Obtiene el cliente que está conectado desde el Puerto B (Remota).
        /// </summary>
        /// <returns></returns>
        public Client GetMasterClient()
        {
            lock (Clients)
            {
                if (Clients != null && Clients.Count > 0)
                {
                    return Clients[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Obtiene el estado del servidor.
        /// </summary>
        public ServerState State
        {
            get { return this.ServerStatus; }
        }

        /// <summary>
        /// Inicia el servidor.
        /// </summary>
        /// <param name="port">Número de puerto</param>
        public void Start(int port, int clientRequestTimeOut, int clientInactiveTimeOut)
        {
            // Si ya está iniciado, no hacer nada.
            if (this.State == ServerState.Started) return;

            lock (Clients)
                Clients.Clear();

            Socket serverSocket = null;
            try
            {
                // Crear el punto de conexión de acceso.
                serverSocket = new Socket(this.AddressBitFamily, SocketType.Stream, ProtocolType.Tcp);
                // Indicar la dirección de escucha.
                serverSocket.Bind(new IPEndPoint(this.AddressBitFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, port));
                // Indicar la máxima de número de conexiones, conectados a este servidor.
                serverSocket.Listen(this.nMaxConnections);
                // Punto de conexión
                SocketHost = serverSocket;
                // Asignar el número del puerto de escucha.
                this.m_nPort = port;
                // Indicar si el servidor está iniciado.
                this.ServerStatus = ServerState.Started;
                // Permitir aceptar la siguiente conexión.
                this.AcceptNext = true;
                // Tiempos de espera de los clientes
                this.InactiveTimeOut = clientInactiveTimeOut;
                this.RequestTimeOut = clientRequestTimeOut;
                // Punto de escucha acceso.
                ListenConnections = new Thread(DoListenConnections);
                this.ListenConnections.Start();
                // Punto de procesamiento
                ProcessClients = new Thread(DoProcessClients);
                this.ProcessClients.Start();

                // Otra versión para escuchar:
                // Mediante delegado definido y el navegante (indicado por parámetro), retomamos la secuencia. 
                serverSocket.BeginAccept(new AsyncCallback(AsyncAcceptConnection), serverSocket);
                // Al reiniciar el servidor, refrescar los eventos.
                StateChanged?.Invoke(this.State);
            }
            catch (Exception ex)
            {
                // Un punto de acceso que no llegó a escuchar (p. ej. puerto ocupado) se cierra.
                if (this.ServerStatus != ServerState.Started)
                    serverSocket?.Close();
                RaiseServerError(ex.Message);
            }
        }

        /// <summary>
        /// Detiene este servidor para que nuevamente acepte conexiones.
        /// </summary>
        public void Stop()
        {
            if (this.State == ServerState.Stopped) return;

            Thread stopThread = new Thread(this.DoStopSockets);

            // Iniciar el hilo
            stopThread.Start();

            // Esperar a que termine
            stopThread.Join();

            // Establecer el estado de parada
            this.ServerStatus = ServerState.Stopped;

            // Esperar a que termine
            ListenConnections.Join();

            // Al reiniciar el servidor, refrescar los eventos.
            StateChanged?.Invoke(this.State);
        }

        #region Eventos de Conexión

        /// <summary>
        /// Desconecta los clientes y cierra el punto de acceso del servidor.
        /// </summary>
        private void DoStopSockets()
        {
            this.ActiveConnections = 0;
            this.InactiveTimeOut = 0;
            this.RequestTimeOut = 0;

            // Cerrar las conexiones aceptadas que aún esperan en la cola.
            QueueMutex.WaitOne();
            while (ProcessingQueue.Count > 0)
                ProcessingQueue.Dequeue().Close();
            QueueMutex.ReleaseMutex();

            // Procesar todas las conexiones de forma aislada, con un hilo designado. 
            List<Client> clients;
            lock (this.Clients)
                clients = new List<Client>(this.Clients);
            foreach (Client sckClient in clients)
            {
                sckClient.Disconnect();
            }
            // Detener el último punto de acceso.
            SocketHost?.Close();
        }

        /// <summary>
        /// Ejecuta la aceptación de conexiones de clientes al servidor.
        /// </summary>
        private void DoListenConnections()
        {
            try
            {
                // Mientas el servidor esté iniciado, para que siga escuchando nuevas peticiones de conexiones de clientes.
                while (this.State == ServerState.Started)
                {
                    if (AcceptNext)
                    {
                        AcceptNext = false;
                        // Warranty Access                    
                        this.MutexListen.WaitOne();
                        try
                        {
                            // Recibir nuevas peticiones de conexiones de Clientes (enviará un evento, a la siguiente recepción).
                            SocketHost?.BeginAccept(new AsyncCallback(AsyncAcceptConnection), SocketHost);
                        }
                        finally
                        {
                            // Release Mutex (también si Stop ya cerró el socket)
                            this.MutexListen.ReleaseMutex();
                        }
                    }

                    // Suspender brevemente el thread el sistema operativo, para que siga escuchando nuevas conexiones.
                    Thread.Sleep(1);
                }
            }
            catch (AbandonedMutexException)
            {
                Console.WriteLine("Sever accept connections disposed!!");
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("Sever socket is disposed!!");
            }
        }

        /// <summary>
        /// Reacciona cuando un cliente se conecta, entre otros eventos que engloba la conexión TCP/IP (recibida, enviada,...).
        /// En este caso, al iniciar la conexión, este evento emula la recepción del socket en una cola, para procesarla luego. 
        /// </summary>
        /// <param name="resultData">Datos de identificación de la conexión</param>
        public void AsyncAcceptConnection(IAsyncResult resultData)
        {
            try
            {
                // Obtiene la condición de conexión del socket, sobre la conexión especificada (falla, sin tomar el mutex de la cola, si Stop cerró el socket).
                Socket newClientSocket = ((Socket)resultData.AsyncState).EndAccept(resultData);
                // Adquirir el mutex de la cola
                QueueMutex.WaitOne();
                // Llenar el recordset de nuevas conexiones de clientes.
                ProcessingQueue.Enqueue(newClientSocket);
                // Liberar el mutex de la cola
                QueueMutex.ReleaseMutex();
            }
            catch
            {
                Trace("Enqueue connection fail!");
                Console.WriteLine("Enqueue connection fail!");
            }
        }

        /// <summary>
        /// Recepción de conexiones entrantes, despues de las peticiones en cola.
        /// </summary>
        private void DoProcessClients()
        {
            do
            {
                try
                {
                    // Tomar el siguiente socket en espera, con el mutex que también protege la cola al llenarla.
                    QueueMutex.WaitOne();
                    Socket queuedSocket = ProcessingQueue.Count > 0 ? ProcessingQueue.Dequeue() : null;
                    QueueMutex.ReleaseMutex();
                    // Éste evento activa contadores en cada conexión, para probar el funcionamiento de conexión TCP/IP (Timeout, Métodos,...).
                    if (queuedSocket != null)
                    {
                        AcceptNext = true;
                        // Crear un nuevo cliente sobre el socket en espera. 
                        Client sckNewClient = new Client(queuedSocket, this.RequestTimeOut, this.InactiveTimeOut);
                        // Este evento emula la recuperación de los datos de un cliente, desde su socket en la cola. 
                        sckNewClient.Disconnected += this.OnClientDisconnected;
                        sckNewClient.DataReceived += this.OnClientDataReceived;
                        sckNewClient.DataSent += this.OnClientDataSent;
                        sckNewClient.RequestTimeOut += this.OnClientRequestTimeOut;
                        sckNewClient.InactiveTimeOut += this.OnClientInactiveTimeOut;

                        Console.WriteLine(" ***** Begin Connection " + sckNewClient.IP + " " + sckNewClient.Port + " *****");
                        if(sckNewClient.IP != "127.0.0.1")
                            Trace(" ***** Begin Connection " + sckNewClient.IP.Replace(".","") + sckNewClient.Port + " *****");

                        // Agregar el cliente a la (lista) colección de clientes.
                        lock (Clients)
                            Clients.Add(sckNewClient);
                        // Llamar el evento que muestra la conexión de un cliente, en la aplicación que lo use.
                        ClientConnected?.Invoke(sckNewClient);
                        // Detener brevemente el thread
                        Thread.Sleep(100);
                    }
                }
                catch
                {
                    // Una conexión que falla (p. ej. cerrada por el otro extremo nada más conectar) no detiene el procesamiento de las demás.
                    Console.WriteLine("Process socket client fail!");
                    Trace("Process socket client fail!");
                }

                // Detener brevemente el thread
                Thread.Sleep(1);
            } while (this.State == ServerState.Started);
        }

        // Estos eventos engloban las posibles acciones de los clientes conectados.

        /// <summary>
        /// Evento que es activado al enviar datos a un cliente.
        /// </summary>
        /// <param name="sender">Este cliente al que se envían datos</param>
        /// <param name="bytData">Datos enviados al cliente</param>
        private void OnClientDataSent(Client sender, byte[] bytData)
        {
            Console.WriteLine(" Data sent: " + bytData.Length + " bytes.");
            // Llamar el evento de envío de datos para ser mostrado en la aplicación que use este cliente.
            ClientDataSent?.Invoke(sender, bytData);
        }

        /// <summary>
        /// Evento que es activado al recibir datos desde un cliente.
        /// </summary>
        /// <param name="sender">Este cliente que envía datos</param>
        /// <param name="bytData">Datos recibidos en el cliente</param>
        private void OnClientDataReceived(Client sender, byte[] bytData)
        {
            Console.WriteLine(" Data received: " + bytData.Length + " bytes.");
            // Llamar el evento de recepción de datos para ser mostrado en la aplicación que use este cliente.
            ClientDataReceived?.Invoke(sender, bytData);
        }

        /// <summary>
        /// Evento que es activado cuando el cliente se desconecta del servidor.
        /// </summary>
        /// <param name="sender">Este cliente actual</param>
        private void OnClientDisconnected(Client sender)
        {
            // Encapsular el proceso métodico y no lineal de conexiones concurrentes, en un hilo independiente.
            Thread clientDisconnectedThread = new Thread(this.DoDisconnectClient);
            clientDisconnectedThread.Start(sender);
            clientDisconnectedThread.Join();
        }

        /// <summary>
        /// Elimina el socket o cliente de la colección o conjunto de clientes.
        /// Este método no busca cancelar el socket, solamente de la lista. 
        /// </summary>
        /// <param name="sckClient">Socket del cliente de la colección de clientes conectados</param>
        private void DoDisconnectClient(object sckClient)
        {
            // Convertir el parámetro tipo objeto en un socket, para tratarlo como tal.
            Client client = (Client)sckClient;
            // La colección cambia desde varios hilos: buscar y eliminar con ella bloqueada.
            lock (Clients)
            {
                // Contar los clientes conectados.
                int count = Clients.Count;
                int pos = -1;
                // Recorrer la colección de clientes, para buscar el que desea eliminar.
                for (int i = 0; i < count; i++)
                {
                    if (Clients[i].IP == client.IP && Clients[i].Port == client.Port)
                    {
                        pos = i;
                        break;
                    }
                }

                // Si encuentra el elemento a eliminar, eliminarlo de la colección.
                if (pos != -1)
                {
                    Console.WriteLine(" ***** End Connection " + client.IP + " " + client.Port + " *****");
                    if (client.IP != "127.0.0.1")
                        Trace(" ***** End Connection " + client.IP.Replace(".", "") + client.Port + " *****");
                    Clients.RemoveAt(pos);
                }
            }

            // Llamar el evento que muestra la desconexión de un cliente, en la aplicación que lo use.
            ClientDisconnected?.Invoke(client);
        }

        /// <summary>
        /// Inactive Timer callback
        /// </summary>
        /// <param name="sender"></param>
        private void OnClientInactiveTimeOut(Client sender)
        {
            ClientInactive?.Invoke(sender);
        }

        /// <summary>
        /// Request Timer callback
        /// </summary>
        /// <param name="sender"></param>
        private void OnClientRequestTimeOut(Client sender)
        {
            ClientRequestTimeOut?.Invoke(sender);
        }

        /// <summary>
        /// Registro de mensajes del servidor (sin destino).
        /// </summary>
        /// <param name="message">Mensaje</param>
        private static void Trace(string message)
        {
        }

        #endregion Eventos de Conexión
    }
}
