 /*
  * Reads the device's temperature limits over the serial port. The write step sends the command
  * name and address, followed by an ASCII checksum and line ending. The response step splits the
  * reply body on commas and keeps the second and third fields as the minimum and maximum.
  */
 using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.log;
using System;

namespace fenrilio.mtc.core.command
{
    public class TEMPLIMITS1RD : Command
    {
        public string TempMin { get; private set; }
        public string TempMax { get; private set; }

        public TEMPLIMITS1RD()
        {
            Name = CommandName.TempLimS1Rd.GetEnumDescription();
            // These timeouts are set in the constructor, so they apply to every write of this
            // instance.
            PortTimeOut = 2000;
            PortReadTimeOut = 800;
        }

        protected override bool PerformWrite(int address, object[] args)
        {
            if (ComPort != null)
            {
                this.address = address;
                this.arguments = args;
                string cmd = string.Format("{0},{1}", Name, address);
                // The frame is the text, then '*', its checksum and CRLF; for address 3 the
                // checksummed part is "TEMPLIMITS1RD,3".
                cmd = string.Format("{0}*{1}{2}", cmd, cmd.AsciiChecksum(), CRLF);
                WritePort(cmd);
                return true;
            }
            return false;
        }

        protected override RespState PerformResponseState(string data)
        {
            // Every reply counts as OK here; nothing in the body is checked.
            return RespState.OK;
        }

        protected override void PerformResponse(Response response)
        {
            try
            {
                // Field 0 is skipped. A body with fewer than three fields throws, and the
                // exception is caught and logged: the previous limits stay and the reply is NOK.
                String[] parameters = response.Body.Split(',');
                this.TempMin = parameters[1];
                this.TempMax = parameters[2];
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: PerformResponse. ( " + Name + " )", ex);
                response.State = RespState.NOK;
            }
        }
    }
}
