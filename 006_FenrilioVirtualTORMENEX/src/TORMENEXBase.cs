/*
 * Base of TORMENEXService: holds the controllers and the configuration, relays frames and keeps
 * the statistics. A master frame goes to every slave connection (a multi-drop bus: the addressed
 * slave answers); the first answer goes back to the master, a later answer from another
 * connection counts as a duplicated slave, and no answer within the slave response timeout counts
 * as a request timeout. The slave's number is the first byte of its answer. Each exchange is
 * recorded as a Traffic, and each slave connection that sends data gets a HistoricConnection row.
 * The licence (activation code from the hardware, product key) is MasterController's.
 */
using Fenrilio.Virtual.TORMENEX.controllers;
using Fenrilio.Virtual.TORMENEX.controllers.data;
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.enums;
using Fenrilio.Virtual.TORMENEX.log;
using Fenrilio.Virtual.TORMENEX.models.data.service;
using Fenrilio.Virtual.TORMENEX.monitor;
using Fenrilio.Virtual.TORMENEX.tcp.enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Fenrilio.Virtual.TORMENEX
{
    public class TORMENEXBase
    {
        #region Fields
        protected static TORMENEXBase instance;
        protected DataController dataController;
        protected ServiceConfig configuration;
        protected SlaveController slaveController;
        protected MasterController masterController;
        protected TrafficController trafficController;
        protected List<SlaveTransmission> SlaveTransmissions;

        private readonly object sync = new object();
        private Timer responseTimer;
        /// <summary>
        /// The last master request; waiting is true until its first answer or its timeout.
        /// </summary>
        private Traffic request;
        private bool waiting;
        private Guid answeredBy;
        #endregion

        #region Properties
        public MasterConnection MasterConnectionType { get; protected set; }
        public bool Activated => masterController?.Activated ?? false;
        public string ActivationCode => masterController?.ActivationCode;
        public ServerState State => slaveController?.State ?? ServerState.Stopped;
        public string MasterSerialCom => configuration?.MasterConfig.ComPortName;
        public int MasterTcpPort => configuration?.MasterConfig.TcpPort ?? 0;
        public bool MasterActive { get; protected set; }
        public string MasterDate { get; protected set; } = "";
        public int SlaveActiveConnections { get; protected set; }
        public int SlaveTransmitConnections => SlaveTransmissions?.Count ?? 0;
        public int MasterFrameReceived { get; protected set; }
        public int MasterFrameSended { get; protected set; }
        public int MasterReqTimeOut { get; protected set; }
        public int AbsentSlave { get; protected set; }
        public int DuplicatedSlave { get; protected set; }
        #endregion

        #region Methods
        public ServiceConfig GetServiceConfiguration()
        {
            return configuration;
        }

        public List<Traffic> GetLastTrafficList(TrafficFormat trafficFormat)
        {
            return trafficController.GetLastTrafficList(trafficFormat);
        }

        public void ResetStatistics()
        {
            lock (sync)
            {
                MasterFrameReceived = MasterFrameSended = MasterReqTimeOut = AbsentSlave = DuplicatedSlave = 0;
            }
        }

        /// <summary>
        /// First start: master on TCP 5254, slaves on TCP 5252, serial master on COMM, and saves
        /// it, since the slave and master controllers read the configuration from the database.
        /// </summary>
        protected void SetDefaultConfiguration()
        {
            configuration.MasterConfig.TcpPort = 5254;
            configuration.MasterConfig.ComPortName = "COMM";
            configuration.MasterConfig.MasterConnection = "Tcp";
            configuration.MasterConfig.InactiveTimeOut = 5;
            configuration.SlaveConfig.TcpPort = 5252;
            configuration.SlaveConfig.ResponseTimeOut = 1000;
            configuration.SlaveConfig.InactiveTimeOut = 5;
            configuration.SlaveConfig.MaxConn = 100;
            configuration.Configured = dataController.AddServiceConfig(configuration);
        }

        /// <summary>
        /// The slave response timer (SlaveConfig.ResponseTimeOut ms); also clears the state of a
        /// previous run, whose disconnects no longer reach this service.
        /// </summary>
        protected void InitializeTimers()
        {
            lock (sync)
            {
                responseTimer?.Dispose();
                responseTimer = new Timer(Math.Max(1, configuration.SlaveConfig.ResponseTimeOut)) { AutoReset = false };
                responseTimer.Elapsed += ResponseTimer_Elapsed;
                request = null;
                waiting = false;
                SlaveActiveConnections = 0;
            }
        }

        /// <summary>
        /// The master controller works out the activation code and checks the stored product key.
        /// </summary>
        protected void ManageLic()
        {
            try
            {
                masterController.Initialize();
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("TORMENEXBase -> ManageLic failed.", ex);
            }
        }

        /// <summary>
        /// Activated is true only when the stored product key is the one made from code.
        /// </summary>
        public void GenerateProductKey(string code)
        {
            try
            {
                masterController.GenerateProductKey(code);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("TORMENEXBase -> GenerateProductKey failed.", ex);
            }
        }

        private static string Now()
        {
            return DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
        }
        #endregion

        #region Event Handlers
        protected void Master_DataReceived(byte[] data, string ip, int port)
        {
            List<tcp.Client> slaves;
            lock (sync)
            {
                MasterFrameReceived++;
                MasterActive = true;
                MasterDate = Now();
                request = new Traffic { MasterIP = ip, MasterData = data, MasterDate = MasterDate, RequestState = TrafficState.OK };
                waiting = true;
                masterController.Activity = MasterStates.Waiting;
                slaves = slaveController.Slaves.ToList();
            }

            int sent = 0;
            foreach (tcp.Client slave in slaves)
            {
                try
                {
                    slave.SendData(data);
                    sent++;
                }
                catch (Exception ex)
                {
                    Log.WriteIfExists($"TORMENEXBase -> Send to slave {slave.ID} failed.", ex);
                }
            }

            Traffic absent = null;
            lock (sync)
            {
                if (sent > 0)
                {
                    responseTimer.Stop();
                    responseTimer.Start();
                }
                else if (waiting)
                {
                    AbsentSlave++;
                    waiting = false;
                    absent = request;
                    masterController.Activity = MasterStates.Idle;
                }
            }
            if (absent != null)
                trafficController.AddTraffic(absent);
        }

        protected void Slave_DataReceived(byte[] data, Guid id, string ip, int port)
        {
            string now = Now();
            int address = data.Length > 0 ? data[0] : 0;
            Traffic answer = null;
            SlaveTransmission transmission;
            bool first;

            lock (sync)
            {
                transmission = SlaveTransmissions.Find(t => t.ConnectionId == id);
                first = transmission == null;
                if (first)
                {
                    transmission = new SlaveTransmission { ConnectionId = id, IP = ip, Port = port, FirstDate = now };
                    SlaveTransmissions.Add(transmission);
                }
                transmission.SlaveAddress = address;
                transmission.LastDate = now;

                if (waiting)
                {
                    waiting = false;
                    responseTimer.Stop();
                    answeredBy = id;
                    answer = request;
                    answer.SlaveIP = ip;
                    answer.SlaveAddress = address;
                    answer.SlaveData = data;
                    answer.SlaveDate = now;
                    answer.ResponseState = TrafficState.OK;
                    masterController.Activity = MasterStates.Idle;
                }
                else if (request != null && request.ResponseState == TrafficState.OK && answeredBy != id)
                {
                    DuplicatedSlave++;
                }
            }

            if (answer != null)
            {
                try
                {
                    masterController.SendData(data);
                    lock (sync)
                    {
                        MasterFrameSended++;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteIfExists("TORMENEXBase -> Send to master failed.", ex);
                }
                trafficController.AddTraffic(answer);
            }

            if (first)
            {
                string connectionDate = slaveController.Slaves.ToList().Find(c => c.ID == id)?.ConnectionDate ?? now;
                dataController.AddSlaveConnection(id, address, ip, connectionDate, "");
            }
            else
            {
                dataController.UpdateSlaveConnection(address, ip, now, "");
            }
        }

        private void ResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Traffic timedOut;
            lock (sync)
            {
                if (!waiting || sender != responseTimer)
                    return;
                waiting = false;
                MasterReqTimeOut++;
                timedOut = request;
                timedOut.ResponseState = TrafficState.TIMEOUT;
                masterController.Activity = MasterStates.Idle;
            }
            trafficController.AddTraffic(timedOut);
        }

        protected void Slave_ClientConnected(Guid id, int count)
        {
            SlaveActiveConnections = count;
        }

        /// <summary>
        /// Raised twice for a slave dropped for inactivity; the second call finds nothing to remove.
        /// </summary>
        protected void Slave_ClientDisconnected(Guid id, int count)
        {
            int removed;
            lock (sync)
            {
                SlaveActiveConnections = count;
                removed = SlaveTransmissions.RemoveAll(t => t.ConnectionId == id);
            }
            if (removed > 0)
                dataController.DeleteSlaveConnection(id);
        }

        protected void Master_MasterConnected()
        {
            MasterActive = true;
            MasterDate = Now();
        }

        protected void Master_InactiveTimeOut()
        {
            MasterActive = false;
        }
        #endregion
    }
}
