/*
 * Generic response envelope tagged with a RequestType, with three result slots: an untyped Result,
 * a single typed ResultAsync and a typed ResultList. Nothing here ties a request type to a slot,
 * so a reader must know which one the sender filled; the others keep their defaults.
 */
#region

using System.Collections.Generic;
using System.Runtime.Serialization;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.interfaces;

#endregion

namespace fenrilio.mtc.core.controllers.tcp.server.model
{
    [DataContract]
    public class TermResponse<T> : IHubResponse, IHubSerialized
    {
        [DataMember] public RequestType RequestType { get; set; }

        [DataMember] public object Result { get; set; }

        [DataMember] public T ResultAsync { get; set; }

        [DataMember] public List<T> ResultList { get; set; }

        public override string ToString()
        {
            return fenrilio.mtc.core.Utils.GetEnumDescription(RequestType);
        }
    }
}
