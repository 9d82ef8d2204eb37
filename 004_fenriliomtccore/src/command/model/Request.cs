 /*
  * Data contract for a command sent from a terminal to the hub, naming the device command, its
  * address and its arguments. ToString gives a log line whose fields depend on the command.
  */
 using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.interfaces;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace fenrilio.mtc.core.command.model
{
    [DataContract]
    public class Request : IHubRequest
    {
        [DataMember]
        public RequestType RequestType { get; set; }

        [DataMember]
        public CommandName Command { get; set; }

        [DataMember]
        public int Address { get; set; }

        [DataMember]
        public object[] Arguments { get; set; }

        /// <summary>
        /// Only RequestType is set here. Command starts at 0, which matches no CommandName member,
        /// so ToString returns an empty string, and Arguments starts null.
        /// </summary>
        public Request()
        {
            RequestType = RequestType.Command;
        }

        public override string ToString()
        {
            string request = "";

            // Commands with no case here (FreePass, both temperature limit commands, ProdRst,
            // FreeEntry) leave the result empty.
            switch (Command)
            {
                case CommandName.EntryGet:
                    request = string.Format("Command : {0}, Address: {1}", Command.GetEnumDescription(), Address);
                    break;

                case CommandName.GetInc:
                    request = string.Format("Command : {0}, Address: {1}", Command.GetEnumDescription(), Address);
                    break;

                case CommandName.RtcRd:
                    request = string.Format("Command : {0}, Address: {1}", Command.GetEnumDescription(), Address);
                    break;

                case CommandName.RtcWr:
                    // RtcWr reads Arguments[0] as the time and Arguments[1] as the date; fewer
                    // than two arguments throws here.
                    request = string.Format("Command : {0}, Address: {1}, Hora: {2}, Fecha: {3}", Command.GetEnumDescription(), Address, Arguments[0], Arguments[1]);
                    break;

                case CommandName.StaffAdd:
                    // StaffAdd reads a total from Arguments[0] and the card IDs from Arguments[1];
                    // a null or short array throws.
                    request = string.Format("Command : {0}, Address: {1}, Total: {2}, Tarjetas (ID): {3}", Command.GetEnumDescription(), Address, Arguments[0], Arguments[1]);
                    break;

                case CommandName.StaffClr:
                    request = string.Format("Command : {0}, Address: {1}", Command.GetEnumDescription(), Address);
                    break;

                // Unknown is logged without an address.
                case CommandName.Unknown:
                    request = string.Format("Command : {0}", Command.GetEnumDescription());
                    break;
            }

            return request;
        }
    }
}
