/*
 * Sends a list of numeric ids to a device, preceded by their count, in one frame. The reply grade
 * computed by the base class is copied into State. Short port timeouts are set in the constructor.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.log;
using System;
using System.Collections.Generic;

namespace fenrilio.mtc.core.command
{
    public class STAFFADD : Command
    {
        #region Public members

        public RespState State { get; private set; }

        #endregion

        public STAFFADD() : base()
        {
            Name = Utils.GetEnumDescription(CommandName.StaffAdd);            
            PortTimeOut = 2000;
            PortReadTimeOut = 800;
        }
        #region Command methods

        protected override Boolean PerformWrite(Int32 address, params Object[] args)
        {
            if (ComPort != null)
            {
                this.address = address;
                arguments = args;
                // The first argument must be a List<Int64>, or the cast throws. An empty list
                // throws at ids[0], so at least one id is required.
                var ids = (List<Int64>)arguments[0];
                var total = ids.Count;
                var idsValue = Convert.ToString(ids[0]);
                if (total > 1)
                {
                    for (int item = 1; item < ids.Count; item++)
                    {
                        // Ids {12, 34, 56} give total 3 and idsValue "12,34,56", so the frame is
                        // "Name,3,3,12,34,56" for address 3, followed by '*', the checksum and
                        // CRLF.
                        idsValue = idsValue + @"," + Convert.ToString(ids[item]);
                    }
                }

                String data = String.Format("{0},{1},{2},{3}", Name, address, total, idsValue);
                data = data + String.Format("*{0}{1}", Utils.AsciiChecksum(data), CRLF);

                WritePort(data);
                return true;
            }
            return false;
        }

        protected override void PerformResponse(Response response)
        {
            try
            {
                // No PerformResponseState override here, so the grade comes from Command's own
                // rule.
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
