/*
 * Loads a card list onto one serial device and reports whether the device ends up holding the same
 * number of cards. Execute sends the clear command and then blocks until the executed flag is set;
 * timer and reply callbacks on other threads do the rest. Two seconds after the clear, its reply
 * is checked and the first batch of at most nine cards is written. Each OK reply to an add sends
 * the next batch, and after the last batch a count query is sent. An OK count reply raises
 * StaffChange; if four seconds pass without the next OK, StaffSyncTimeOut fires instead.
 */
#region

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using fenrilio.mtc.core.command;
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.controllers.data.model;

#endregion

namespace fenrilio.mtc.core.controllers.staff
{
    public class StaffController
    {
        /// <summary>
        /// Raised with the device address and true when the count the device reports equals the
        /// number of cards given to Execute.
        /// </summary>
        public event Action<int, bool> StaffChange;

        /// <summary>
        /// Raised at most once per run when the sync window expires without an OK reply; setting
        /// executed alongside it releases Execute.
        /// </summary>
        public event Action StaffSyncTimeOut;

        private Timer MtcStaffSyncTimeOut;

        private Timer MtcStaffClearTimeOut;

        private STAFFCLR StaffClear;

        private STAFFADD StaffAdd;

        private GETINC GetInc;

        /// <summary>
        /// Number of cards in the current run, fixed when the first batch is prepared.
        /// </summary>
        private int totalToSend;

        /// <summary>
        /// Set when the batch just written reaches the end of Cards, so the next OK reply sends the
        /// count query instead of another batch.
        /// </summary>
        private bool staffCompleted;

        /// <summary>
        /// Start index of the batch being written; it advances by limitToSend after each OK and is
        /// passed straight to GetRange.
        /// </summary>
        private int totalSent;

        /// <summary>
        /// Exit condition for the wait loop in Execute, set either by the count reply or by the
        /// sync timeout.
        /// </summary>
        private bool executed;

        /// <summary>
        /// Largest batch per add command; 20 cards go out as 9, 9 and 2.
        /// </summary>
        private int limitToSend = 9;

        private List<long> Cards;

        private List<long> CardsToSend;

        private SerialPort ComPort;

        /// <summary>
        /// Device serial number used as the destination of the clear command, later batches and the
        /// count query.
        /// </summary>
        private int address;

        public StaffController()
        {
            Initialize();
        }

        private void Initialize()
        {
            //Inits
            Cards = new List<long>();
            CardsToSend = new List<long>();
            MtcStaffSyncTimeOut = new Timer();
            MtcStaffSyncTimeOut.Interval = 4000;
            MtcStaffSyncTimeOut.Elapsed += MtcStaffSyncTimeOut_Elapsed;
            MtcStaffClearTimeOut = new Timer();
            MtcStaffClearTimeOut.Interval = 2000;
            MtcStaffClearTimeOut.Elapsed += MtcStaffClearTimeOut_Elapsed;
            CloseTimers();
            //Staff
            StaffClear = new STAFFCLR();
            StaffAdd = new STAFFADD();
            GetInc = new GETINC();
        }

        public void Execute(StaffSyncArg args)
        {
            CloseTimers();

            // Removing each handler before adding it keeps exactly one subscription, so a second
            // Execute call does not make every reply run its handler twice.
            StaffClear.ResponseReceived -= StaffClear_ResponseReceived;
            StaffClear.ResponseReceived += StaffClear_ResponseReceived;

            StaffAdd.ResponseReceived -= StaffAdd_ResponseReceived;
            StaffAdd.ResponseReceived += StaffAdd_ResponseReceived;

            GetInc.ResponseReceived -= GetInc_ResponseReceived;
            GetInc.ResponseReceived += GetInc_ResponseReceived;

            Cards.Clear();
            // Cards are copied into the controller's own list, so later changes to args.Cards do
            // not shift the batch indexes.
            Cards.AddRange(args.Cards);
            ComPort = args.ComPort;

            var count = Cards.Count();
            address = args.Device.SerialNumber;

            executed = false;
            // The clear timer starts before the write, and its elapsed handler, not
            // StaffClear_ResponseReceived, decides whether the run goes on.
            MtcStaffClearTimeOut.Start();
            
            StaffClear.Write(args.ComPort, address, count);

            // Polls every millisecond. Because the clear handler starts the sync timer before it
            // checks the reply, a timeout sets executed about six seconds after the clear if no OK
            // ever arrives.
            while (!executed)
            {
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Execute calls this first, so a timer still running from an earlier run cannot fire into
        /// the new one.
        /// </summary>
        public void CloseTimers()
        {
            MtcStaffSyncTimeOut.Enabled = false;
            MtcStaffClearTimeOut.Enabled = false;
        }

        public void StaffClear_ResponseReceived(Response response)
        {
        }

        /// <summary>
        /// Reads StaffClear.Data directly two seconds after the clear. Only a reply with an OK field
        /// before its checksum starts the first batch; otherwise (NOK or no reply) nothing more is
        /// sent, and the sync timer started here ends the run with StaffSyncTimeOut.
        /// </summary>
        private void MtcStaffClearTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            MtcStaffClearTimeOut.Enabled = false;
            ConsoleWrite($"Staff clear time out elapsed. State: {StaffClear.Data}", ConsoleColor.Green);
            MtcStaffSyncTimeOut.Start();
            if (StaffClear.Data.Split('*')[0].Split(',').Contains("OK"))
            {
                totalSent = 0;
                totalToSend = Cards.Count;
                staffCompleted = false;
                var rest = totalToSend - totalSent;
                CardsToSend.Clear();
                // Example: with 20 cards, rest is 20, which is more than 9, so cards 0 to 8 go
                // first. With 9 cards or fewer, the whole list goes in one batch and
                // staffCompleted is set at once. With no cards, an empty batch is written and the
                // next OK leads straight to the count query.
                if (rest > limitToSend)
                {
                    CardsToSend.AddRange(Cards.GetRange(totalSent, limitToSend));
                }
                else
                {
                    CardsToSend.AddRange(Cards.GetRange(totalSent, rest));
                    staffCompleted = true;
                }
                // This first batch is addressed to StaffClear.Address, while later batches and the
                // count query use the address field.
                StaffAdd.Write(ComPort, StaffClear.Address, CardsToSend);
            }
        }

        /// <summary>
        /// Each OK reply restarts the four-second sync window. A reply in any other state is
        /// ignored, leaving the running timer to end the run.
        /// </summary>
        private void StaffAdd_ResponseReceived(Response response)
        {
            if (response.State.Equals(RespState.OK))
            {
                MtcStaffSyncTimeOut.Enabled = false;
                MtcStaffSyncTimeOut.Interval = 4000;
                if (staffCompleted)
                {
                    GetInc.Write(ComPort, address);
                }
                else
                {
                    // Continuing the 20-card example: totalSent becomes 9 and rest 11 sends
                    // cards 9 to 17. Next, totalSent becomes 18 and rest 2 sends cards 18 and 19
                    // and marks completion.
                    totalSent += limitToSend;
                    var rest = totalToSend - totalSent;
                    CardsToSend = new List<long>();
                    if (rest > limitToSend)
                    {
                        CardsToSend.AddRange(Cards.GetRange(totalSent, limitToSend));
                    }
                    else
                    {
                        CardsToSend.AddRange(Cards.GetRange(totalSent, rest));
                        staffCompleted = true;
                    }
                    StaffAdd.Write(ComPort, address, CardsToSend);
                }
                MtcStaffSyncTimeOut.Start();
            }
        }

        /// <summary>
        /// Takes the second comma-separated field of the body as the number of cards the device
        /// holds; with 20 cards sent and 20 reported, StaffChange gets true. A body without that
        /// field or with non-numeric text is a NOK reply, leaving executed false until the timeout.
        /// StaffChange needs a subscriber, because it is invoked without a null check.
        /// </summary>
        private void GetInc_ResponseReceived(Response response)
        {
            if (response.State.Equals(RespState.OK))
            {
                MtcStaffSyncTimeOut.Enabled = false;
                var staffCount = Convert.ToInt32(response.Body.Split(',')[1]);
                var allLoaded = Cards.Count.Equals(staffCount);
                StaffChange.Invoke(address, allLoaded);
                executed = true;
            }
        }

        /// <summary>
        /// Checking executed makes a timeout after a finished run do nothing; otherwise it marks
        /// the run done and notifies any StaffSyncTimeOut listener.
        /// </summary>
        private void MtcStaffSyncTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!executed)
            {
                MtcStaffSyncTimeOut.Enabled = false;
                executed = true;
                StaffSyncTimeOut?.Invoke();
            }
        }

        /// <summary>
        /// Writes a timestamped line in the given color, then restores the previous console color.
        /// </summary>
        private void ConsoleWrite(string message, ConsoleColor color = ConsoleColor.Yellow)
        {
            var old = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine($" Mtc Client Service (STAFF CONTROLLER) {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} -> " + message);
            Console.ForegroundColor = old;
        }
    }
}
