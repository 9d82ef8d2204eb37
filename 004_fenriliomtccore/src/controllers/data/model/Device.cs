/*
 * Describes a device by serial number and description, with minimum and maximum temperatures as
 * text. Each member is marked for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace fenrilio.mtc.core.controllers.data.model
{
    [DataContract]
    public class Device
    {
        [DataMember]
        public int    SerialNumber { get; set; }
        [DataMember]
        public string Description  { get; set; }
        [DataMember]
        public string TempMin      { get; set; }
        [DataMember]
        public string TempMax      { get; set; }
    }
}
