 /*
  * Client-mode service contract with initialize, start and stop. It exposes its run state,
  * configuration, TCP client controller and the last person registered.
  */
 using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.client;
using fenrilio.mtc.core.enums;

namespace fenrilio.mtc.core.interfaces
{
    public interface IMtcClient
    {
        ServiceState State { get; }

        Configuration Configuration { get; }

        Person LastRegister { get; }

        ClientController ClientController { get; }

        void Initialize();

        void Start();

        void Stop();
    }
}
