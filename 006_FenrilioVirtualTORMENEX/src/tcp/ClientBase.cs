/*
 * Holds the shared state and start-up for a socket client. Initialize resets the buffer, the
 * closed flag and both countdown counters, then starts two threads that run the receive and
 * timeout loops a subclass supplies by override. Fields are protected so the subclass's loops and
 * its callers can share them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;

namespace Fenrilio.Virtual.TORMENEX.tcp
{
    public class ClientBase
    {
        #region Fields
        protected Thread ReceiveDataTh;
        protected Thread TimeOutTh;
        protected int requestTimeOut;
        protected int inactiveTimeOut;
        /// <summary>
        /// Holds the bytes of the current receive burst; Initialize recreates it.
        /// </summary>
        protected List<byte> buffer;
        protected bool closed;
        /// <summary>
        /// Each counter holds the milliseconds left before its timeout. The loops treat 0 as
        /// disarmed and negative values as expired.
        /// </summary>
        protected int requestTimeOutCounter;
        protected int inactiveTimeOutCounter;
        #endregion

        #region Properties
        public Guid ID { get; protected set; }

        public Socket RemoteClient { get; protected set; }

        public String IP { get; protected set; }
        public int Port { get; protected set; }
        public String ConnectionDate { get; protected set; }

        protected int WaitTimeForMoreData { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Runs InitializeInternal on a new thread and joins it, so when Initialize returns, the
        /// state is set and both worker threads have started.
        /// </summary>
        public void Initialize()
        {
            Thread initializeTh = new Thread(InitializeInternal);
            initializeTh.Start();
            initializeTh.Join();
        }

        private void InitializeInternal()
        {
            buffer = new List<byte>();
            closed = false;
            requestTimeOutCounter = 0;
            // This reads inactiveTimeOut, so a subclass must set that field first. If it is still
            // 0, the counter starts at 0 and no inactivity timeout ever fires.
            inactiveTimeOutCounter = inactiveTimeOut;
            // Without a socket the client starts closed and no threads run. The threads created
            // below are foreground threads, so they keep the process alive until their loops end.
            if (RemoteClient != null)
            {
                //Asynchronous data receiver
                ReceiveDataTh = new Thread(RemoteDataController);
                ReceiveDataTh.Start();

                //Initialize time out thread
                TimeOutTh = new Thread(TimeOutController);
                TimeOutTh.Start();
            }
            else
                closed = true;
        }

        #endregion

        #region Methods

        protected virtual void RemoteDataController()
        {
        }

        protected virtual void TimeOutController()
        { }
        #endregion

        #region Process Data
        protected virtual void ProcessReceivedData(byte[] data)
        { }
        #endregion
    }
}
