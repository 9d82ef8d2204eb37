/*
 * Holds three registration counts, Critical, Elevated and Normal, for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace fenrilio.mtc.core.controllers.data.model
{
    [DataContract]
    public class RegTotal
    {
        [DataMember]
        public int Critical { get; set; }
        [DataMember]
        public int Elevated { get; set; }
        [DataMember]
        public int Normal   { get; set; }
    }
}
