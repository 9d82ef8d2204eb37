/*
 * Base of STAFFCLR: keeps the address the clear was written to and the raw reply line, which the
 * staff controller reads two seconds after the write. Data is empty until a reply comes.
 */
using fenrilio.mtc.core.command.model;

namespace fenrilio.mtc.core.command
{
    public abstract class StaffClrCmd : Command
    {
        public int Address { get; protected set; }

        public string Data { get; private set; } = "";

        protected override void BeginExecute()
        {
            Data = "";
        }

        protected override void PerformResponse(Response response)
        {
            Data = response.Frame;
        }
    }
}
