 /*
  * Hub-mode service contract with initialize, start and stop, exposing its run state and
  * configuration.
  */
 using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.enums;

namespace fenrilio.mtc.core.interfaces
{
    interface IMtcHub
    {
        ServiceState State { get; }

        Configuration Configuration { get; }

        void Initialize();

        void Start();

        void Stop();
    }
}
