/*
 * Reads a device clock. It sends name and address, grades the reply NOK when the text before '*'
 * contains "NOK", and builds Date from the time and date fields of the body. A body that cannot be
 * parsed is logged and graded NOK.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.log;
using System;
using System.Linq;

namespace fenrilio.mtc.core.command
{
    public class RTCRD : Command
    {
        #region Public members

        public DateTime Date { get; private set; }

        #endregion

        public RTCRD() : base()
        {
            Name = Utils.GetEnumDescription(CommandName.RtcRd);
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
                // Field 1 is the time and field 2 the date, joined as "date time" and parsed by
                // Convert.ToDateTime with the current culture. The order the device sends must
                // therefore match what that culture accepts.
                Date = Convert.ToDateTime(string.Format("{0} {1}", data[2], data[1]));
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: PerformResponse. ( " + Name + " )", ex);
                // On failure Date keeps its value from the last good reply.
                response.State = RespState.NOK;
            }
        }
        #endregion
    }
}
