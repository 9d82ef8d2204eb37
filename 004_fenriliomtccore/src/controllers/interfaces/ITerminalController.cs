 /*
  * Contract for a terminal service that connects to the hub and sends terminal requests. It
  * exposes its configuration, run state, connection flag, client controller and the last person
  * registered, along with initialize, start, stop and connect steps.
  */
 using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.client;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.enums;

namespace fenrilio.mtc.core.controllers.interfaces
{
    public interface ITerminalController
    {
        ServiceState State { get; }

        Configuration Configuration { get; }

        Person LastRegister { get; }

        ClientController ClientController { get; }

        bool Connected { get; }

        void SendRequest(TermRequest request);

        void Initialize();

        void Start();

        void Stop();

        void Connect();
    }
}
