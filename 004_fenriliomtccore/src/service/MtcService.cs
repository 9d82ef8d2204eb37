using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.interfaces;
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
                case (int)ServiceMode.Hub:
                    Initialized = InitServerHub();
                    break;
                case (int)ServiceMode.Network:
                case (int)ServiceMode.Mobile:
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
                    case (int)ServiceMode.Hub:
                        MtcHub.Stop();
                        break;
                    case (int)ServiceMode.Network:
                    case (int)ServiceMode.Mobile:
                        MtcClient.Stop();
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
