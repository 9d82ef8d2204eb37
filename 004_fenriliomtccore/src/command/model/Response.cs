 /*
  * Data contract for a device reply passed between hub and clients. It holds the request type,
  * command name, address, body, checksum text, the OK and CRC states, and the raw frame. ToString
  * builds a one-line summary for logs.
  */
 using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.interfaces;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace fenrilio.mtc.core.command.model
{
    [DataContract]
    public class Response : IHubSerialized
    {
        [DataMember]
        public RequestType RequestType { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int Address { get; set; }

        [DataMember]
        public RespState State { get; set; }

        [DataMember]
        public string Body { get; set; }

        [DataMember]
        public string CRC { get; set; }

        [DataMember]
        public CrcState StateCrc { get; set; }

        [DataMember]
        public string Frame { get; set; }

        /// <summary>
        /// A new Response starts as NOK with a failed CRC until something sets those states. Its
        /// strings start empty rather than null.
        /// </summary>
        public Response()
        {
            RequestType = RequestType.Command;
            Name = "";
            Address = 0;
            Body = "";
            CRC = "";
            State = RespState.NOK;
            StateCrc = CrcState.Fail;
            Frame = "";
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Name: " + Name);
            sb.Append(", Address: " + Address.ToString());
            sb.Append(", Body: " + Body);
            sb.Append(", CRC: " + CRC);
            sb.Append(", RespSt: " + State.GetEnumDescription());
            sb.Append(", CrcSt: " + StateCrc.GetEnumDescription());

            // The raw frame is appended only when present, giving for example "Name: RTCRD,
            // Address: 1, Body: ..., CRC: ..., RespSt: OK, CrcSt: OK".
            if (!string.IsNullOrEmpty(Frame))
            {
                sb.Append(", Frame: " + Frame);
            }

            return sb.ToString();
        }
    }
}
