 /*
  * Top-level service contract that holds both a hub service and a client service, with its own run
  * state, configuration, and initialize, start and stop.
  */
 using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.service.client;
using fenrilio.mtc.core.service.hub;

namespace fenrilio.mtc.core.interfaces
{
    public interface IMtcService
    {
        MtcHub MtcHub { get; }

        MtcClient MtcClient { get; }

        ServiceState State { get; }

        Configuration Configuration { get; }

        void Initialize();

        void Start();

        void Stop();
    }
}
