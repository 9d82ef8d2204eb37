/*
 * Asks a device at an address for its pending entry and reads the card id, date, temperatures and
 * device state from the reply. When the id is above zero, it sends a FREEENTRY to the same port
 * and address and holds the entry reply back. The FREEENTRY reply handler then passes the held
 * reply to the base class. The FREEENTRY object and its handler are set up in initialize, so
 * initialize must run before any reply arrives. curResponse, Frame and address carry the entry
 * round across the second exchange.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.log;
using System;

namespace fenrilio.mtc.core.command
{
    public class ENTRYGET : Command
    {
        #region Public members

        /// <summary>
        /// Raised with no arguments from PerformNotResponse, so listeners learn that a device
        /// stayed silent but not which address it was.
        /// </summary>
        public event Action DeviceWithoutTransmitting;

        public String Id { get; private set; }
        public DateTime Date { get; private set; }        
        public String Temperature { get; private set; }
        public String EnvTemperature { get; private set; }
        public String Frame { get; private set; }

        public DeviceState DevState { get; set; }

        #endregion
        
        /// <summary>
        /// Created and subscribed anew on each initialize call and written only for replies whose
        /// card id parses above zero.
        /// </summary>
        private FREEENTRY freeEntry;
        private Response curResponse;

        public ENTRYGET() : base()
        {
            Name = Utils.GetEnumDescription(CommandName.EntryGet);
            Frame = "";
        }

        public override void initialize()
        {
            base.initialize();
            freeEntry = new FREEENTRY();  
            freeEntry.ResponseReceived += FreeEntry_ResponseReceived;
        }

        #region Command methods

        protected override Boolean PerformWrite(Int32 address, params Object[] args)
        {
            if (ComPort != null)
            {
                // Cleared so that a reply from an earlier round is not handed on by
                // FreeEntry_ResponseReceived.
                curResponse = null;
                this.address = address;
                arguments = args;

                String data = String.Format("{0},{1}", Name, address);
                // For address 3 the frame is Name followed by ",3", then '*', the checksum of that
                // text and CRLF.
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
                // The two characters right after the first '*' decide the state: "...*70..." gives
                // NOK, any other pair gives OK. A reply with no '*' or fewer than two characters
                // after it throws and is graded NOK.
                return data.Split('*')[1].Substring(0, 2).Equals("70") ? RespState.NOK : RespState.OK;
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
                Id = data[3];
                // Body fields are read by position: 1 is the time, 2 the date, 3 the card id, 4
                // the temperature, 5 the environment temperature, and an optional 6 is the device
                // state. The date and time are joined as "date time" for Convert.ToDateTime.
                Date = Convert.ToDateTime(string.Format("{0} {1}", data[2], data[1]));

                Temperature = data[4];
                EnvTemperature = data[5];

                // A missing seventh field or a value of 0 both give OperOK, and any other number
                // is cast. For example, "...,4" gives (DeviceState)4. Non-numeric text throws into
                // the catch.
                DevState = data.Length > 6 ? int.Parse(data[6]).Equals(0) ? DeviceState.OperOK : (DeviceState)int.Parse(data[6]) : DeviceState.OperOK;
                
                if (!DevState.Equals(DeviceState.OperOK) && !DevState.Equals(DeviceState.OperOKNotStaff))
                    response.State = RespState.NOK;
            }
            catch (Exception)
            {
                // A reply that cannot be read is NOK and leaves no card, date or temperatures of
                // the previous reply, so no entry is freed for it.
                Id = "0";
                Date = default(DateTime);
                Temperature = EnvTemperature = null;
                response.State = RespState.NOK;
            }
        }

        protected override void PerformNotResponse()
        {
            DeviceWithoutTransmitting?.Invoke();
        }
        #endregion


        public override void PerformResponseReceived(Response response)
        {
            if (response.StateCrc.Equals(CrcState.Ok))
            {
                try
                {
                    curResponse = response;
                    // Id "0" from a failed parse sends the reply straight to the base class. A
                    // null Id throws into the catch below, where nothing is forwarded.
                    var validId = long.Parse(Id) > 0;
                    if (validId)
                    {
                        Frame = response.Frame;
                        // The entry reply is not forwarded here; FreeEntry_ResponseReceived
                        // forwards it once FREEENTRY answers.
                        freeEntry.Write(ComPort, address);
                    }
                    else
                    {
                        base.PerformResponseReceived(response);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteIfExists("Error: ENTRYGET Command. PerformResponseReceived", ex);
                    ConsoleWrite("Sent FreeEntry command to device fail.", ConsoleColor.Red);
                }
            }
        }

        private void FreeEntry_ResponseReceived(Response response)
        {
            var status = response.StateCrc == CrcState.Ok ? "OK" : "FAIL";
            ConsoleWrite($"EntryGet command executed. FreeEntry: {status}, Frame: {Frame}", ConsoleColor.Cyan);
            // The held entry reply is forwarded whether FREEENTRY passed or failed its CRC; that
            // outcome only shows in the console line.
            base.PerformResponseReceived(curResponse);
        }
    }
}
