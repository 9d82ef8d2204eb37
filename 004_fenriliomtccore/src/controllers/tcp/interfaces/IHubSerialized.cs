 /*
  * Base for every hub message, tagging it with its RequestType.
  */
 using fenrilio.mtc.core.controllers.tcp.enums;

namespace fenrilio.mtc.core.controllers.tcp.interfaces
{
    public interface IHubSerialized
    {
        RequestType RequestType { get; set; }
    }
}
