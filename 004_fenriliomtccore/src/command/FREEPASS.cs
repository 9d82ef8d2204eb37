/*
 * Sends the free-pass request with longer port timeouts and reads date, temperatures and device
 * state from the reply. It then writes them into the QuickPassInfo it was given. A reply that
 * fails to parse, or shows a state other than OperOK or OperOKNotStaff, sets Info.TimeOut instead.
 * Info must be set before a reply comes in, because PerformResponseReceived dereferences it.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.log;
using System;

namespace fenrilio.mtc.core.command
{
    public class FREEPASS : Command
    {
        #region Public members
        public DateTime Date { get; private set; }        
        public String Temperature { get; private set; }
        public String EnvTemperature { get; private set; }
        public DeviceState DevState { get; private set; }
        public RespState State { get; private set; }
        public QuickPassInfo Info { get; set; }
        public String Body { get; private set; }
        #endregion

        public FREEPASS() : base()
        {
            Name = Utils.GetEnumDescription(CommandName.FreePass);
            // These timeouts are larger than those set by GETINC, STAFFADD or STAFFCLR, and apply
            // only to this command.
            PortTimeOut = 13000;
            PortReadTimeOut = 12000;
        }
        /// <summary>
        /// Runs the parameterless constructor first, so name and timeouts are set before Info and
        /// Body.
        /// </summary>
        public FREEPASS(QuickPassInfo info) : this()
        {
            Info = info;
            Body = "";
        }
        #region Command Methods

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
                // Any reply text that can be split is graded OK, and only null text lands in the
                // catch. The device state read in PerformResponse then decides NOK.
                var value = data.Split('*')[0];
                return RespState.OK;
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
                // Unlike ENTRYGET there is no card id field: 1 is the time, 2 the date, 3 the
                // temperature, 4 the environment temperature, and an optional 5 is the device
                // state.
                Date = Convert.ToDateTime(string.Format("{0} {1}", data[2], data[1]));

                Temperature = data[3];
                EnvTemperature = data[4];
                DevState = data.Length > 5 ? int.Parse(data[5]).Equals(0) ? DeviceState.OperOK : (DeviceState)int.Parse(data[5]) : DeviceState.OperOK;
                
                if (!DevState.Equals(DeviceState.OperOK) && !DevState.Equals(DeviceState.OperOKNotStaff))
                    response.State = RespState.NOK;

                // Set last, so a failure on any earlier field leaves State at NOK through the
                // catch. Date or temperatures read before the failure keep their new values.
                State = response.State;
            }
            catch (Exception)
            {
                State = RespState.NOK;
            }
        }

        public override void PerformResponseReceived(Response response)
        {
            Body = response.Body;
            if (State.Equals(RespState.OK))
            {
                // Formatted day first with a 24-hour clock, for example "05/03/... 14:07:09" style
                // text.
                Info.Date = Date.ToString("dd/MM/yyyy HH:mm:ss");
                Info.Temperature = Temperature;
                Info.EnvTemperature = EnvTemperature;
            }
            else
            {
                // Any non-OK State, including a reply that could not be parsed, is reported to the
                // caller as a timeout.
                Info.TimeOut = true;
            }

            base.PerformResponseReceived(response);
        }

        /// <summary>
        /// Left empty, so this command adds nothing of its own when execution begins.
        /// </summary>
        protected override void BeginExecute()
        {
        }
        protected override void CommandExecuted()
        {
            base.CommandExecuted();
        }
        #endregion
    }
}
