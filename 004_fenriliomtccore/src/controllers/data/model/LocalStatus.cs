/*
 * Pairs a local service status with a local device port status. Both are enum values from the data
 * model enums.
 */
using fenrilio.mtc.core.controllers.data.model.enums;

namespace fenrilio.mtc.core.controllers.data.model
{
    public class LocalStatus
    {
        public LocServSt LocServStatus    { get; set; }
        public LocDevPortSt LocDevPortStatus { get; set; }
    }
}
