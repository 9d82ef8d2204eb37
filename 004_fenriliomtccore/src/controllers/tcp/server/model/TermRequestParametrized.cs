/*
 * Generic request envelope sent to the hub: a RequestType plus one strongly typed Argument and a
 * loose Arguments array. ToString gives whatever Utils.GetEnumDescription returns for the request
 * type.
 */
#region

using System.Runtime.Serialization;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.interfaces;

#endregion

namespace fenrilio.mtc.core.controllers.tcp.server.model
{
    [DataContract]
    public class TermRequestParametrized<T> : IHubRequest, IHubSerialized
    {
        [DataMember] public RequestType RequestType { get; set; }

        [DataMember] public T Argument { get; set; }

        [DataMember] public object[] Arguments { get; set; }

        public override string ToString()
        {
            return fenrilio.mtc.core.Utils.GetEnumDescription(RequestType);
        }
    }
}
