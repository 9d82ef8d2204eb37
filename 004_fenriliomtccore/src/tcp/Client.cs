/*
 * One connected TCP peer, in the design of the relay service's socket client. Initialize starts two
 * threads: one reads the incoming bytes and raises DataReceived once per message of each burst,
 * the other counts down a request timer and an inactivity timer in 10 ms steps. SendData arms the
 * request timer; a received byte disarms it and refills the inactivity timer. An inactivity
 * timeout or a peer close leads to Disconnect, which closes the socket once and raises
 * Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using fenrilio.mtc.core.tcp.interfaces;

namespace fenrilio.mtc.core.tcp
{
    public class Client : IClient
    {
        #region Events
        public event Action<Client> Disconnected;
        public event Action<Client> RequestTimeOut;
        /// <summary>
        /// Raised by the timer thread after it has disconnected the client for inactivity.
        /// </summary>
        public event Action<Client> InactiveTimeOut;
        public event Action<Client, byte[]> DataReceived;
        public event Action<Client, byte[]> DataSent;
        #endregion

        #region Fields
        private Thread ReceiveDataTh;
        private Thread TimeOutTh;
        private readonly int requestTimeOut;
        private readonly int inactiveTimeOut;
        private List<byte> buffer;
        private readonly object sync = new object();
        private bool closed;
        /// <summary>
        /// Milliseconds left before each timeout: 0 is disarmed, a negative value has expired.
        /// </summary>
        private int requestTimeOutCounter;
        private int inactiveTimeOutCounter;
        #endregion

        #region Properties
        public Guid ID { get; private set; }
        public Socket RemoteClient { get; private set; }
        public string IP { get; private set; }
        public int Port { get; private set; }
        public string ConnectionDate { get; private set; }

        /// <summary>
        /// Milliseconds a burst waits, once, for more bytes of the same message.
        /// </summary>
        public int WaitTimeForMoreData { get; set; }
        #endregion

        /// <summary>
        /// requestTimeOut is in milliseconds, inactiveTimeOut in minutes.
        /// </summary>
        public Client(Socket remote, int requestTimeOut, int inactiveTimeOut)
        {
            ID = Guid.NewGuid();
            RemoteClient = remote;
            IPEndPoint endPoint = (IPEndPoint)remote.RemoteEndPoint;
            IP = endPoint.Address.ToString();
            Port = endPoint.Port;
            ConnectionDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            this.requestTimeOut = requestTimeOut;
            this.inactiveTimeOut = inactiveTimeOut * 1000 * 60; //From minutes to milliseconds
            WaitTimeForMoreData = 10;
            Initialize();
        }

        public void Initialize()
        {
            buffer = new List<byte>();
            closed = false;
            requestTimeOutCounter = 0;
            inactiveTimeOutCounter = inactiveTimeOut;
            if (RemoteClient != null)
            {
                ReceiveDataTh = new Thread(RemoteDataController) { IsBackground = true };
                ReceiveDataTh.Start();
                TimeOutTh = new Thread(TimeOutController) { IsBackground = true };
                TimeOutTh.Start();
            }
            else
                closed = true;
        }

        /// <summary>
        /// Refills the inactivity countdown, as a received byte does.
        /// </summary>
        public void ResetInactiveTimeOut()
        {
            inactiveTimeOutCounter = inactiveTimeOut;
        }

        private void RemoteDataController()
        {
            try
            {
                while (!closed)
                {
                    if (RemoteClient.Available > 0)
                        ReadBurst();
                    // Readable with nothing to read means the peer closed its side.
                    else if (RemoteClient.Poll(-1, SelectMode.SelectRead) && !closed && RemoteClient.Available == 0)
                        Disconnect();
                    Thread.Sleep(1);
                }
            }
            catch
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Reads all that is available, waiting once WaitTimeForMoreData ms when the socket runs
        /// dry, then raises DataReceived with each message of the burst.
        /// </summary>
        private void ReadBurst()
        {
            bool moreData = false;
            byte[] bufferReceived = new byte[1];
            buffer.Clear();

            while (!closed && RemoteClient.Available > 0)
            {
                try
                {
                    RemoteClient.Receive(bufferReceived);
                    buffer.Add(bufferReceived[0]);
                    requestTimeOutCounter = 0;
                    inactiveTimeOutCounter = inactiveTimeOut;
                }
                catch { /* the peer may close while data is in transit */ }

                if (!moreData && RemoteClient.Available == 0)
                {
                    Thread.Sleep(WaitTimeForMoreData);
                    moreData = true;
                }
            }
            foreach (byte[] message in Messages(buffer.ToArray()))
                DataReceived?.Invoke(this, message);
        }

        /// <summary>
        /// Every message is one JSON object, and two sent at once may arrive in one burst: the
        /// burst is cut after each object that closes at the top level.
        /// </summary>
        private static IEnumerable<byte[]> Messages(byte[] burst)
        {
            int depth = 0, start = 0;
            bool inString = false, escaped = false;
            for (int i = 0; i < burst.Length; i++)
            {
                char c = (char)burst[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0)
                {
                    yield return Part(burst, start, i + 1);
                    start = i + 1;
                }
            }
            if (start < burst.Length)
                yield return Part(burst, start, burst.Length);
        }

        private static byte[] Part(byte[] burst, int from, int to)
        {
            byte[] part = new byte[to - from];
            Array.Copy(burst, from, part, 0, part.Length);
            return part;
        }

        private void TimeOutController()
        {
            while (!closed)
            {
                if (requestTimeOutCounter > 0)
                {
                    requestTimeOutCounter -= 10;
                    if (requestTimeOutCounter <= 0)
                        requestTimeOutCounter--;
                }
                if (inactiveTimeOutCounter > 0)
                {
                    inactiveTimeOutCounter -= 10;
                    if (inactiveTimeOutCounter == 0)
                        inactiveTimeOutCounter--;
                }

                if (requestTimeOutCounter < 0)
                {
                    requestTimeOutCounter = 0;
                    RequestTimeOut?.Invoke(this);
                }
                if (inactiveTimeOutCounter < 0)
                {
                    inactiveTimeOutCounter = 0;
                    Disconnect();
                    InactiveTimeOut?.Invoke(this);
                    break;
                }
                Thread.Sleep(10);
            }
        }

        public void Disconnect()
        {
            lock (sync)
            {
                if (closed)
                    return;
                closed = true;
            }
            try
            {
                RemoteClient.Close();
            }
            catch { }
            Disconnected?.Invoke(this);
        }

        /// <summary>
        /// False when the connection is closed or the send fails; a send arms the request timer.
        /// </summary>
        public bool SendData(byte[] data)
        {
            if (closed)
                return false;
            try
            {
                RemoteClient.Send(data);
                requestTimeOutCounter = requestTimeOut;
                DataSent?.Invoke(this, data);
                return true;
            }
            catch (Exception ex)
            {
                log.Log.WriteIfExists("Error: Client. SendData.", ex);
                return false;
            }
        }
    }
}
