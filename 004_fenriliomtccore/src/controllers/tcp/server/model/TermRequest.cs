/*
 * Untyped request envelope carrying the RequestType, the loose Arguments array and the ClienId of
 * the caller. ToString returns the Utils.GetEnumDescription text for the request type, like the
 * other envelopes do.
 */
#region

using System.Runtime.Serialization;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.interfaces;

#endregion

namespace fenrilio.mtc.core.controllers.tcp.server.model
{
    [DataContract]
    public class TermRequest : IHubRequest, IHubSerialized
    {
        [DataMember] public string ClienId { get; set; }

        [DataMember] public RequestType RequestType { get; set; }

        [DataMember] public object[] Arguments { get; set; }

        public override string ToString()
        {
            return fenrilio.mtc.core.Utils.GetEnumDescription(RequestType);
        }
    }
}
