 /*
  * Writes new temperature limits to a device over the serial port and keeps the state of its
  * reply. The frame carries the name, address, minimum and maximum, then a checksum and CRLF.
  */
 using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.log;
using System;

namespace fenrilio.mtc.core.command
{
    public class TEMPLIMITS1WR : Command
    {
        public RespState State { get; private set; }

        public TEMPLIMITS1WR()
        {
            Name = CommandName.TempLimS1Wr.GetEnumDescription();
        }

        protected override bool PerformWrite(int address, object[] args)
        {
            if (ComPort != null)
            {
                this.address = address;
                this.arguments = args;
                // Decimal commas become points, so a value formatted as "36,5" is sent as "36.5".
                // args needs at least two items or the indexing throws.
                string tempMin = Convert.ToString(args[0]).Replace(",", ".");
                string tempMax = Convert.ToString(args[1]).Replace(",", ".");

                // For address 2 with limits 35 and 37.5, the checksummed text is
                // "TEMPLIMITS1WR,2,35,37.5".
                string cmd = string.Format("{0},{1},{2},{3}", Name, address, tempMin, tempMax);
                cmd = string.Format("{0}*{1}{2}", cmd, cmd.AsciiChecksum(), CRLF);
                WritePort(cmd);
                return true;
            }
            return false;
        }

        protected override void PerformResponse(Response response)
        {
            try
            {
                // Only the reply state is kept; the body is ignored.
                State = response.State;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: PerformResponse. ( " + Name + " )", ex);
            }
        }
    }
}
