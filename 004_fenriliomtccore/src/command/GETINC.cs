/*
 * Asks a device for a count and stores the second comma field of the reply as Cantidad. Short port
 * timeouts are set in the constructor. A reply whose text before '*' contains "NOK" is graded NOK.
 * A body that cannot be read as a number is logged and also turned into NOK.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.log;
using System;
using System.Linq;

namespace fenrilio.mtc.core.command
{
    public class GETINC : Command
    {
        #region Public members

        public Int32 Cantidad { get; private set; }

        #endregion

        public GETINC() : base()
        {
            Name = Utils.GetEnumDescription(CommandName.GetInc);
            // Shorter than FREEPASS, so a silent device is given up on quickly.
            PortTimeOut = 2000;
            PortReadTimeOut = 500;
        }
        #region Command methods

        protected override Boolean PerformWrite(Int32 address, params Object[] args)
        {
            if (ComPort != null)
            {
                this.address = address;
                arguments = args;

                String data = String.Format("{0},{1}", Name, address);
                data = data + String.Format("*{0}{1}", Utils.AsciiChecksum(data), CRLF);

                WritePort(data);
                return true;
            }
            return false;
        }

        protected override RespState PerformResponseState(String data)
        {
            try
            {
                return data.Split('*')[0].Contains("NOK") ? RespState.NOK : RespState.OK;
            }
            catch
            {
                return RespState.NOK;
            }
        }

        protected override void PerformResponse(Response response)
        {
            try
            {
                String[] data = response.Body.Split(',');
                
                // For a body such as "X,12,..." Cantidad becomes 12. A missing or non-numeric
                // field throws, and Cantidad keeps its value from the previous reply.
                Cantidad = Convert.ToInt32(data[1]);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: PerformResponse. ( " + Name + " )", ex);
                // Turns a graded-OK reply into NOK when its count cannot be read.
                response.State = RespState.NOK;
            }
        }
        #endregion
    }
}
