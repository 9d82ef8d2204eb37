/*
 * Holds the device port name, the request interval and the last selected quick pass for XML
 * storage. LastQuickPassSelected starts at 0 when no value is loaded.
 */
using System;
using System.Xml.Serialization;

namespace fenrilio.mtc.core.configuration
{
    [Serializable()]
    public class DeviceConfig
    {
        public String DevicePort { get; set; }
        public Int32 RequestInterval { get; set; }
        public Int32 LastQuickPassSelected { get; set; }
        public DeviceConfig()
        {
            this.LastQuickPassSelected = 0;
        }
    }
}
