/*
 * Data contract pairing a client id and a Device with a TimeOut flag; objects built in code start
 * with an empty id, a null device and TimeOut false.
 */
#region

using System.Runtime.Serialization;
using fenrilio.mtc.core.controllers.data.model;

#endregion

namespace fenrilio.mtc.core.controllers.tcp.server.model
{
    [DataContract]
    public class ThresholdInfo
    {
        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public Device Device { get; set; }

        [DataMember]
        public bool TimeOut { get; set; }

        public ThresholdInfo()
        {
            ClientId = "";
            Device = null;
            TimeOut = false;
        }
    }
}
