/*
 * Input for StaffController.Execute: the serial port to write to, the cards to load, and the
 * Device whose SerialNumber becomes the command address.
 */
#region

using System.Collections.Generic;
using System.IO.Ports;
using fenrilio.mtc.core.controllers.data.model;

#endregion

namespace fenrilio.mtc.core.controllers.staff
{
    public class StaffSyncArg
    {
        public SerialPort ComPort { get; set; }
        public List<long> Cards { get; set; }
        public Device Device { get; set; }
    }
}
