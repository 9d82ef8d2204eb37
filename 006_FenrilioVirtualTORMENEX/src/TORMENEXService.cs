/*
 * Links a data store, a client-side controller, an upstream controller and a traffic controller,
 * and manages their lifetime. Initialize reads the stored configuration, attaches handlers to both
 * link controllers, sets up timers and handles the licence. Start and Stop then run the two link
 * controllers. Activate stores a code and key and keeps them only if activation succeeds.
 */
using Fenrilio.Virtual.TORMENEX.controllers;
using Fenrilio.Virtual.TORMENEX.controllers.data;
using Fenrilio.Virtual.TORMENEX.enums;
using Fenrilio.Virtual.TORMENEX.interfaces;
using Fenrilio.Virtual.TORMENEX.log;
using Fenrilio.Virtual.TORMENEX.models.data.service;
using Fenrilio.Virtual.TORMENEX.monitor;
using System;
using System.Collections.Generic;

namespace Fenrilio.Virtual.TORMENEX
{
    public class TORMENEXService : TORMENEXBase, IService
    {
        /// <summary>
        /// Created lazily on first read, and the constructor runs Initialize, so the first read
        /// also does all the setup.
        /// </summary>
        public static TORMENEXService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TORMENEXService();
                }
                return instance as TORMENEXService;
            }
        }

        public TORMENEXService()
        {
            Initialize();
        }

        public void Initialize()
        {
            // The data controller is created first because the configuration, and later the
            // product key, are read from it.
            dataController = new DataController();
            dataController.Initialize();
            configuration = dataController.GetServiceConfig();

            if (!configuration.Configured)
            {
                SetDefaultConfiguration();
            }

            slaveController = new SlaveController();
            // Handlers are attached before Initialize, so events raised during setup still reach
            // this service.
            slaveController.DataReceived += Slave_DataReceived;
            slaveController.ClientConnected += Slave_ClientConnected;
            slaveController.ClientDisconnected += Slave_ClientDisconnected;
            slaveController.Initialize();

            // Only the exact, case-sensitive text "Serial" gives Serial; any other text, including
            // "serial", gives Tcp.
            MasterConnectionType = configuration.MasterConfig.MasterConnection.Equals("Serial") ? MasterConnection.Serial : MasterConnection.Tcp;
            masterController = new MasterController(MasterConnectionType);
            masterController.DataReceived += Master_DataReceived;
            masterController.MasterConnected += Master_MasterConnected;
            masterController.InactiveTimeOut += Master_InactiveTimeOut;

            trafficController = new TrafficController();
            trafficController.Initialize();

            SlaveTransmissions = new List<SlaveTransmission>();

            InitializeTimers();

            ManageLic();
        }

        public void Start()
        {
            try
            {
                // The client side starts before the upstream link. An exception is logged but not
                // rethrown, so a failed client start leaves the master unstarted.
                slaveController?.Start();
                masterController?.Start();

                Console.WriteLine(" TORMENEXService -> Service Start succeeded.");
                Log.WriteIfExists($"TORMENEXService->Service Start succeeded.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(" TORMENEXService -> Service Start failed.");
                Log.WriteIfExists($"TORMENEXService -> Service Start failed.", ex);
            }
        }

        public void Stop()
        {
            try
            {
                if (slaveController != null)
                {
                    // Handlers are detached before each controller stops, so events raised during
                    // shutdown no longer reach this service.
                    slaveController.DataReceived -= Slave_DataReceived;
                    slaveController.ClientConnected -= Slave_ClientConnected;
                    slaveController.ClientDisconnected -= Slave_ClientDisconnected;
                    slaveController.Stop();
                }

                if (masterController != null)
                {
                    masterController.DataReceived -= Master_DataReceived;
                    masterController.MasterConnected -= Master_MasterConnected;
                    masterController.InactiveTimeOut -= Master_InactiveTimeOut;
                    masterController.Stop();
                }

                Console.WriteLine(" TORMENEXService -> Service Stop succeeded.");
                Log.WriteIfExists($"TORMENEXService -> Service Stop succeeded.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(" TORMENEXService -> Service Stop failed.");
                Log.WriteIfExists($"TORMENEXService -> Service Stop failed.", ex);
            }
        }

        public bool Activate(string code, string key)
        {
            // The key is stored before GenerateProductKey runs. If Activated is still false
            // afterwards, the key is deleted, so a rejected code and key leave nothing saved.
            dataController.SetProductKey(code, key);

            GenerateProductKey(code);

            if (!Activated)
            {
                dataController.DeleteProductKey();
            }

            return Activated;
        }
    }
}
