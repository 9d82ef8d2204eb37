 /*
  * A device that is initialised, takes requests, and raises an event with each response.
  */
 using fenrilio.mtc.core.command.model;
using System;

namespace fenrilio.mtc.core.interfaces
{
    public interface IDevice
    {
        event Action<Response> ResponseReceived;

        bool Initialise();

        void DeviceRequest(Request request);
    }
}
