/*
 * Sets a device clock by sending the name, the address and the time and date taken from the first
 * two arguments. The reply is OK only when one comma field before '*' equals "OK" exactly, and
 * that grade is kept in State.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.log;
using System;
using System.Linq;

namespace fenrilio.mtc.core.command
{
    public class RTCWR : Command
    {
        #region Public members

        public RespState State { get; private set; }

        #endregion

        public RTCWR() : base()
        {
            Name = Utils.GetEnumDescription(CommandName.RtcWr);
        }
        #region Command methods

        protected override Boolean PerformWrite(Int32 address, params Object[] args)
        {
            if (ComPort != null)
            {
                this.address = address;
                arguments = args;
                // Callers must pass at least two arguments, or an index exception is thrown before
                // anything is written. Strings go out unchanged, while other values are converted
                // with the current culture.
                var sTime = Convert.ToString(args[0]);
                var sDate = Convert.ToString(args[1]);

                // The time comes before the date, for example "Name,3,<time>,<date>", followed by
                // '*', the checksum and CRLF.
                String data = String.Format("{0},{1},{2},{3}", Name, address, sTime, sDate);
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
                // Whole-field match, so "X,3,OK*.." is OK and any other field text is NOK.
                return data.Split('*')[0].Split(',').Contains("OK") ? RespState.OK : RespState.NOK;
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
                State = response.State;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: PerformResponse. ( " + Name + " )", ex);
            }
        }
        #endregion
    }
}
