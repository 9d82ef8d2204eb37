/*
 * Bare IHubSerialized holding only a RequestType, with no data contract attributes.
 */
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.interfaces;

namespace fenrilio.mtc.core.controllers.tcp.model
{
    public class HubSerialized : IHubSerialized
    {
        public RequestType RequestType { get; set; }
    }
}
