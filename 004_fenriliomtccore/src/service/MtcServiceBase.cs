using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.service.client;
using fenrilio.mtc.core.service.hub;
using System;

namespace fenrilio.mtc.core.service
{
    public class MtcServiceBase
    {
        protected static MtcService instance;
        protected configuration.Configuration configuration;
        protected bool Initialized;

        public MtcHub MtcHub { get; protected set; }
        public MtcClient MtcClient { get; protected set; }
        public ServiceState State { get; protected set; }
        public configuration.Configuration Configuration
        {
            get { return configuration; }
        }
        protected bool InitServerHub()
        {
            Log.WriteIfExists("Server Hub -> Starting the service...");

            this.MtcHub = MtcHub.Instance;
            this.MtcHub.Initialize();
            this.MtcHub.Start();

            Log.WriteIfExists("Server Hub -> Service started successfully.");

            return this.MtcHub.State.Equals(ServiceState.Started);
        }

        protected bool InitClientService()
        {
            Log.WriteIfExists("MTC Client -> Starting the service...");

            this.MtcClient = MtcClient.Instance;
            this.MtcClient.Initialize();
            this.MtcClient.Start();

            Log.WriteIfExists("MTC Client -> Service started successfully.");

            return this.MtcClient.State.Equals(ServiceState.Started);
        }
    }
}
