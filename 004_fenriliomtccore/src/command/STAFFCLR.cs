/*
 * Sends a clear request built from the command name, the address and the first argument. Reply
 * grading and response handling come from StaffClrCmd. The constructor only sets the name and
 * short timeouts.
 */
using fenrilio.mtc.core.command.enums;
using System;

namespace fenrilio.mtc.core.command
{
    public class STAFFCLR : StaffClrCmd
    {
        public STAFFCLR()
        {
            Name = Utils.GetEnumDescription(CommandName.StaffClr);
            PortTimeOut = 2000;
            PortReadTimeOut = 600;
        }
        protected override Boolean PerformWrite(Int32 address, params Object[] args)
        {
            if (ComPort != null)
            {
                // Stores the address through the Address property, where the other commands here
                // assign the address field.
                Address = address;
                arguments = args;
                // The first argument is required. For example, 0 with address 3 gives "Name,3,0"
                // before the checksum.
                var total = Convert.ToString(args[0]);

                String data = String.Format("{0},{1},{2}", Name, address, total);
                data = data + String.Format("*{0}{1}", Utils.AsciiChecksum(data), CRLF);

                WritePort(data);
                return true;
            }
            return false;
        }
    }
}
