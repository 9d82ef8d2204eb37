/*
 * Wraps one accepted socket and watches it with two background loops that the base class starts.
 * One loop reads incoming bytes and raises DataReceived once per burst; the other counts down a
 * request timer and an inactivity timer in 10 ms steps. SendData arms the request timer, and any
 * received byte disarms it and refills the inactivity timer. An inactivity timeout or a peer close
 * leads to Disconnect, which closes the socket once and raises Disconnected. The counters and the
 * closed flag are shared between the receive thread, the timer thread and callers of SendData; their
 * updates and the close check take one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenrilio.Virtual.TORMENEX.tcp.interfaces;

namespace Fenrilio.Virtual.TORMENEX.tcp
{
    public class Client : ClientBase, IClient
    {
        /// <summary>
        /// Guards the counters, which the receive thread, the timer thread and SendData all change,
        /// and the closed check in DisconnectInternal.
        /// </summary>
        private readonly object sync = new object();

        #region Events
        /// <summary>
        /// Backing delegate for Disconnected. The add and remove accessors update it with a
        /// compare-and-swap loop instead of a lock: they take a snapshot, build the combined or
        /// reduced delegate, and retry if another thread replaced the field in between, so
        /// concurrent subscribers are not lost.
        /// </summary>
        private Action<Client> eventDisconnected;
        public event Action<Client> Disconnected
        {
            add
            {
                Action<Client> snapshot;
                do
                {
                    snapshot = eventDisconnected;
                } while (System.Threading.Interlocked.CompareExchange(ref eventDisconnected, (Action<Client>)Delegate.Combine(snapshot, value), snapshot) != snapshot);
            }
            remove
            {
                Action<Client> snapshot;
                do
                {
                    snapshot = eventDisconnected;
                } while (System.Threading.Interlocked.CompareExchange(ref eventDisconnected, (Action<Client>)Delegate.Remove(snapshot, value), snapshot) != snapshot);
            }
        }
        /// <summary>
        /// Uses the same lock-free accessor pattern as the other events, and is raised each time
        /// the request countdown runs out.
        /// </summary>
        private Action<Client> eventRequestTimeOut;
        public event Action<Client> RequestTimeOut
        {
            add
            {
                Action<Client> snapshot;
                do
                {
                    snapshot = eventRequestTimeOut;
                } while (System.Threading.Interlocked.CompareExchange(ref eventRequestTimeOut, (Action<Client>)Delegate.Combine(snapshot, value), snapshot) != snapshot);
            }
            remove
            {
                Action<Client> snapshot;
                do
                {
                    snapshot = eventRequestTimeOut;
                } while (System.Threading.Interlocked.CompareExchange(ref eventRequestTimeOut, (Action<Client>)Delegate.Remove(snapshot, value), snapshot) != snapshot);
            }
        }

        /// <summary>
        /// Raised by the timer thread only after it has already disconnected the client for
        /// inactivity.
        /// </summary>
        private Action<Client> eventInactiveTimeOut;
        public event Action<Client> InactiveTimeOut
        {
            add
            {
                Action<Client> snapshot;
                do
                {
                    snapshot = eventInactiveTimeOut;
                } while (System.Threading.Interlocked.CompareExchange(ref eventInactiveTimeOut, (Action<Client>)Delegate.Combine(snapshot, value), snapshot) != snapshot);
            }
            remove
            {
                Action<Client> snapshot;
                do
                {
                    snapshot = eventInactiveTimeOut;
                } while (System.Threading.Interlocked.CompareExchange(ref eventInactiveTimeOut, (Action<Client>)Delegate.Remove(snapshot, value), snapshot) != snapshot);
            }
        }

        /// <summary>
        /// Raised once per burst read by DataController, with the whole burst as one array.
        /// </summary>
        private Action<Client, byte[]> eventDataReceived;
        public event Action<Client, byte[]> DataReceived
        {
            add
            {
                Action<Client, byte[]> snapshot;
                do
                {
                    snapshot = eventDataReceived;
                } while (System.Threading.Interlocked.CompareExchange(ref eventDataReceived, (Action<Client, byte[]>)Delegate.Combine(snapshot, value), snapshot) != snapshot);
            }
            remove
            {
                Action<Client, byte[]> snapshot;
                do
                {
                    snapshot = eventDataReceived;
                } while (System.Threading.Interlocked.CompareExchange(ref eventDataReceived, (Action<Client, byte[]>)Delegate.Remove(snapshot, value), snapshot) != snapshot);
            }
        }

        /// <summary>
        /// Raised after a successful Send, with the same array the caller passed in.
        /// </summary>
        private Action<Client, byte[]> eventDataSent;
        public event Action<Client, byte[]> DataSent
        {
            add
            {
                Action<Client, byte[]> snapshot;
                do
                {
                    snapshot = eventDataSent;
                } while (System.Threading.Interlocked.CompareExchange(ref eventDataSent, (Action<Client, byte[]>)Delegate.Combine(snapshot, value), snapshot) != snapshot);
            }
            remove
            {
                Action<Client, byte[]> snapshot;
                do
                {
                    snapshot = eventDataSent;
                } while (System.Threading.Interlocked.CompareExchange(ref eventDataSent, (Action<Client, byte[]>)Delegate.Remove(snapshot, value), snapshot) != snapshot);
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// requestTimeOut acts as milliseconds because the timer subtracts 10 every 10 ms.
        /// inactiveTimeOut arrives in minutes and is converted, so 5 becomes 5 * 1000 * 60 =
        /// 300000. Both fields must be set before Initialize, which reads inactiveTimeOut to fill
        /// the inactivity counter and then starts the threads.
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
            WaitTimeForMoreData = 10; //10 Milliseconds
            Initialize();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs on the receive thread until closed. When bytes are waiting it reads them on a
        /// separate thread but joins that thread at once, so reads never overlap.
        /// </summary>
        protected override void RemoteDataController()
        {
            while (true)
            {
                // Poll with -1 blocks until the socket is readable. Readable with no bytes
                // available means the peer closed its side, which triggers Disconnect. closed is
                // checked again after the blocking Poll because another thread may have closed the
                // client in the meantime; Poll or Available on a socket that another thread closed
                // or cleared throws, and then the client is disconnected (once) instead.
                try
                {
                    if (closed == false && RemoteClient.Available > 0)
                    {
                        Thread thDataController = new Thread(DataController);
                        thDataController.Start();
                        thDataController.Join();
                    }
                    else if (closed == false && RemoteClient.Poll(-1, SelectMode.SelectRead) == true && closed == false && RemoteClient.Available == 0)
                        Disconnect();
                }
                catch (Exception) { Disconnect(); }

                // Whichever thread called Disconnect, leaving the loop here ends the receive
                // thread.
                if (closed == true)
                    break;

                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Drains everything currently available into the shared buffer, one byte per Receive. The
        /// buffer is cleared first so each call reports only its own burst.
        /// </summary>
        private void DataController()
        {
            Boolean moreData = false;
            byte[] data;

            byte[] bufferReceived = new byte[1];
            buffer.Clear();

            while (closed == false && RemoteClient.Available > 0)
            {
                try
                {                    
                    RemoteClient.Receive(bufferReceived);
                    // Any received byte cancels a pending request timeout by setting its counter
                    // to 0, and refills the inactivity countdown to its full length.
                    buffer.Add(bufferReceived[0]);
                    lock (sync)
                    {
                        //Initialize request time out when data has been received
                        requestTimeOutCounter = 0;
                        //Initialize inactive Time out controller
                        inactiveTimeOutCounter = inactiveTimeOut;
                    }

                    // When the socket first runs dry, the loop waits WaitTimeForMoreData ms once so
                    // that bytes of the same message still in transit join this burst. moreData limits
                    // this to a single wait, so a second gap ends the loop. Example: 8 bytes, a 4 ms
                    // gap, then 4 more bytes produce one 12-byte DataReceived.
                    if (moreData == false && RemoteClient.Available == 0)
                    {
                        Thread.Sleep(WaitTimeForMoreData);
                        moreData = true;
                    }
                }
                catch { /* Avoid errors if the client disconnect the remote point while transfering data */ }
            }
            if (buffer.Count > 0)
            {
                data = buffer.ToArray();
                //Notify the subscribers
                if (eventDataReceived != null)
                    eventDataReceived(this, data);
            }
        }

        /// <summary>
        /// Runs on the timer thread, ticking about every 10 ms and subtracting 10 from each armed
        /// counter, so each counter holds the milliseconds left. A value of 0 means disarmed and a
        /// negative value means expired.
        /// </summary>
        protected override void TimeOutController()
        {
            while (closed == false)
            {
                #region Time out Counters

                lock (sync)
                {
                    if (requestTimeOutCounter > 0)
                    {
                        requestTimeOutCounter -= 10;

                        // A counter that lands exactly on 0 would look disarmed, so it is pushed to -1
                        // to fire. For example 30 goes 20, 10, 0, then -1 in the same tick, while 25
                        // goes 15, 5, -5 and is already negative.
                        if (requestTimeOutCounter <= 0)
                            requestTimeOutCounter--;
                    }
                    if (inactiveTimeOutCounter > 0)
                    {
                        inactiveTimeOutCounter -= 10;

                        // The inactivity counter only needs the exact-zero case, since minutes times
                        // 60000 is always a multiple of 10.
                        if (inactiveTimeOutCounter == 0)
                            inactiveTimeOutCounter--;
                    }
                }
                #endregion

                #region Connection controller

                // Resetting to 0 makes the request timeout fire once per send; it stays disarmed
                // until SendData arms it again.
                if (requestTimeOutCounter < 0)
                {
                    requestTimeOutCounter = 0;
                    //Notify the subscribers
                    if (eventRequestTimeOut != null)
                        eventRequestTimeOut(this);
                }
                // Inactivity ends the connection: the socket is closed and Disconnected is raised
                // before InactiveTimeOut, and the loop then exits so this thread ends.
                if (inactiveTimeOutCounter < 0)
                {
                    inactiveTimeOutCounter = 0;
                    Disconnect();
                    //Notify the subscribers
                    if (eventInactiveTimeOut != null)
                        eventInactiveTimeOut(this);
                    break;
                }

                #endregion

                Thread.Sleep(10);
            }
        }

        #endregion

        #region Interface Implementation

        /// <summary>
        /// Runs the close on a separate thread and waits for it, so the caller stays blocked until
        /// the Disconnected handlers have returned.
        /// </summary>
        public void Disconnect()
        {
            Thread thDisconnect = new Thread(DisconnectInternal);
            thDisconnect.Start();
            thDisconnect.Join();
        }

        /// <summary>
        /// closed is set first so both loops stop at their next check, and the guard keeps repeated
        /// calls from closing twice or raising Disconnected again. RemoteClient is cleared only
        /// after the handlers run, so they can still read the socket.
        /// </summary>
        private void DisconnectInternal()
        {
            bool wasClosed;
            lock (sync)
            {
                wasClosed = closed;
                closed = true;
            }
            if (!wasClosed)
            {
                RemoteClient.Close();
                //Notify the subscribers
                if (eventDisconnected != null)
                    eventDisconnected(this);
                RemoteClient = null;
            }
        }

        /// <summary>
        /// A successful send arms the request timer with requestTimeOut, so data must arrive within
        /// that many milliseconds or RequestTimeOut fires. Socket failures are rethrown as a plain
        /// Exception that carries only the message, and a closed client throws
        /// InvalidOperationException.
        /// </summary>
        public void SendData(byte[] data)
        {
            if (closed == false)
            {
                try
                {
                    RemoteClient.Send(data);
                    //Initialize request time out when data has been send
                    lock (sync)
                        requestTimeOutCounter = requestTimeOut;

                    if (eventDataSent != null)
                        eventDataSent(this, data);
                }
                catch (Exception ex) { throw new Exception(ex.Message); }
            }
            else
                throw new InvalidOperationException("Inactive connection.");
        }
        #endregion
    }
}
