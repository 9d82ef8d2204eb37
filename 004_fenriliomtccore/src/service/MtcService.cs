using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.interfaces;
using fenrilio.mtc.core.service.enums;
using fenrilio.mtc.core.service.hub;

namespace fenrilio.mtc.core.service
{
    public class MtcService : MtcServiceBase, IMtcService
    {

        /// <summary>
        /// Singleton instance get
        /// </summary>
        public static MtcService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MtcService();
                }
                return instance;
            }
        }

        public void Initialize()
        {
            fenrilio.mtc.core.configuration.Configuration.SetConfiguration();
            this.configuration = fenrilio.mtc.core.configuration.Configuration.Read();
            this.State = ServiceState.Stopped;
        }

        public void Start()
        {
            switch (this.configuration.ServiceMode)
            {
                case (int)ConnectionMode.ServerHub:
                    Initialized = InitServerHub();
                    break;
                case (int)ConnectionMode.Client:
                case (int)ConnectionMode.Standalone:
                    Initialized = InitClientService();
                    break;
                default:
                    break;
            }
        }

        public void Stop()
        {
            if (Initialized)
            {
                switch (this.configuration.ServiceMode)
                {
                    case (int)ConnectionMode.ServerHub:
                        MtcHub.Stop();
                        break;
                    case (int)ConnectionMode.Client:
                    case (int)ConnectionMode.Standalone:
                        MtcClient.Stop();
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
