/*
 * The MTC service in standalone mode (ServiceMode 3) against the stand-in device on a pty: card
 * reads, the terminal server's answers, staff, quick pass, temperature limits and local status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.controllers.terminal;
using fenrilio.mtc.core.controllers.terminal.model;
using Xunit;

namespace Fenrilio.Tests
{
    /// <summary>One standalone service with device 1 on its bus and twelve people in its database.</summary>
    public sealed class MtcStandaloneFixture : IDisposable
    {
        public static readonly long[] Cards = Enumerable.Range(1, 12).Select(i => 12340L + i).ToArray();
        public readonly MtcServiceRig Rig = new MtcServiceRig(3, "1").StartService();
        public readonly TerminalController Terminal;

        public MtcStandaloneFixture()
        {
            Rig.Execute("insert into Device (SerialNum, Description, TempMin, TempMax) values (@p0, @p1, @p2, @p3)", 1, "Door", "28.00", "37.50");
            foreach (var card in Cards)
                Rig.Execute("insert into Person (Rfid, Name) values (@p0, @p1)", card, "Person " + card);
            Rig.WaitForTerminalServer();
            // The device added after the start is polled once a terminal asks for a DeviceSync.
            Terminal = Rig.Terminal();
            Terminal.SendRequest(new TermRequest { RequestType = RequestType.DeviceSync });
            Rig.WaitFor(() => Rig.Device.Contains("-> ENTRYGET"), 20, "the first poll of device 1");
        }

        public void Dispose() => Rig.Dispose();
    }

    public class MtcServiceStandaloneTests : IClassFixture<MtcStandaloneFixture>
    {
        private readonly MtcServiceRig rig;
        private readonly TerminalController terminal;

        public MtcServiceStandaloneTests(MtcStandaloneFixture fixture)
        {
            rig = fixture.Rig;
            terminal = fixture.Terminal;
        }

        [Fact]
        public void CardReadBecomesRegisterAfterFreeEntry_AlternatingIncomingAndOutgoing()
        {
            rig.Read("1,12345,36.5,24.0");
            var first = rig.WaitForRegisters("12345", 1)[0];
            Assert.Equal("Person 12345", first.Name);
            Assert.Equal(0, first.RegType);   // Incoming
            Assert.Equal(0, first.CondType);  // normal
            Assert.Contains("entry freed for card 12345", rig.Device);

            rig.Read("1,12345,37.2,24.0");
            var second = rig.WaitForRegisters("12345", 2)[1];
            Assert.Equal(1, second.RegType);  // Outgoing
            Assert.Equal(1, second.CondType); // elevated: 37.1 or more, under the device's TempMax
            Assert.Equal(2, rig.Query("select count(*) from Register where PersonId = @p0", 12345L)[0][0] is long n ? n : -1);
        }

        [Fact]
        public void TerminalServerAnswersEveryRequest()
        {
            rig.Read("1,12346,36.1,22.0");
            rig.WaitForRegisters("12346", 1);
            var from = DateTime.Today.ToString("dd/MM/yyyy HH:mm");
            var to = DateTime.Today.AddDays(1).ToString("dd/MM/yyyy HH:mm");

            var list = rig.Reply<List<Person>>(h => terminal.RegisterListArrived += h, h => terminal.RegisterListArrived -= h,
                () => terminal.SendRequest(new TermRequest { RequestType = RequestType.RegisterList, Arguments = new object[] { from, to } }));
            Assert.Contains(list, p => p.Id == "12346");
            var report = rig.Reply<List<Person>>(h => terminal.ReportRegisterListArrived += h, h => terminal.ReportRegisterListArrived -= h,
                () => terminal.SendRequest(new TermRequest { RequestType = RequestType.ReportRegisterList, Arguments = new object[] { from, to } }));
            Assert.Contains(report, p => p.Id == "12346");
            var last = rig.Reply<Person>(h => terminal.LastRegisterArrived += h, h => terminal.LastRegisterArrived -= h,
                () => terminal.SendRequest(new TermRequest { RequestType = RequestType.LastRegister }));
            Assert.NotNull(last);
            var devices = rig.Reply<List<Device>>(h => terminal.RegisterDevicesListArrived += h, h => terminal.RegisterDevicesListArrived -= h,
                () => terminal.SendRequest(new TermRequest { RequestType = RequestType.DeviceList }));
            Assert.Contains(devices, d => d.SerialNumber == 1);
            var day = rig.Reply<RegTotal>(h => terminal.AnyDayStatArrived += h, h => terminal.AnyDayStatArrived -= h,
                () => terminal.SendRequest(new TermRequest { RequestType = RequestType.AnyDayStat }));
            Assert.NotNull(day);
            foreach (var stat in new[] { RequestType.AnyWeekStat, RequestType.AnyWeekStatMonth, RequestType.AnyWeekStatYear })
            {
                Action<RequestType, List<RegTotal>> handler = null;
                var totals = rig.Reply<List<RegTotal>>(h => terminal.AnyWeekStatArrived += handler = (t, l) => { if (t == stat) h(l); },
                    h => terminal.AnyWeekStatArrived -= handler, () => terminal.SendRequest(new TermRequest { RequestType = stat }));
                Assert.NotEmpty(totals);
            }
        }

        [Fact]
        public void StaffSyncLoadsThePersonCardsOntoTheDevice()
        {
            terminal.SendRequest(new TermRequest { RequestType = RequestType.StaffSync });
            // Twelve cards go out as STAFFCLR, two STAFFADD batches (9 and 3), then GETINC.
            rig.WaitFor(() => rig.Device.Contains("-> GETINC,12"), 30, "the device to hold 12 cards");
            var staff = rig.Device.Split('\n').Last(l => l.StartsWith("device 1: staff = ")).Substring(18).Trim();
            Assert.Equal(MtcStandaloneFixture.Cards.OrderBy(c => c), staff.Split(',').Select(long.Parse).OrderBy(c => c));
        }

        [Fact]
        public void QuickPassOpensTheDeviceAndStoresANoCardRegister()
        {
            Assert.True(rig.QuickPass("Visitor", "1,0,36.4,23.5"));
            var register = rig.Today().Single(p => p.Name == "Visitor");
            Assert.Equal("0", register.Id);
            Assert.Equal(2, register.RegType); // NoCard
            Assert.Equal("30111222", register.Document);
        }

        [Fact]
        public void AQuickPassWithoutADeviceLeavesTheServicePolling()
        {
            terminal.SendRequest(new TermRequestParametrized<QuickPassInfo> { RequestType = RequestType.QuickPass, Argument = new QuickPassInfo { Name = "No device" } });
            rig.WaitFor(() => System.IO.File.ReadAllText(rig.LogFile).Contains("NullReferenceException"), 10, "the quick pass's error in the log");
            rig.Read("1,12352,36.5,24.0");
            rig.WaitForRegisters("12352", 1);
        }

        [Fact]
        public void TerminalServerTakesTerminalsAfterOneThatResetsAsItConnects()
        {
            // A second connection that resets before the server takes it (the server waits after taking the first).
            using (new TcpClient("127.0.0.1", rig.TerminalPort))
            using (new TcpClient("127.0.0.1", rig.TerminalPort) { LingerState = new LingerOption(true, 0) })
            {
            }
            Thread.Sleep(1000);
            rig.Terminal();
            rig.Today();
        }

        [Fact]
        public void TempThresHoldSyncWritesTheLimitsAndUpdatesTheDevice()
        {
            Assert.True(rig.ThresholdChange("30.00", "38.00"));
            Assert.Contains("-> TEMPLIMITS1RD,30.00,38.00", rig.Device);
            var row = rig.Query("select TempMin, TempMax from Device where SerialNum = 1")[0];
            Assert.Equal(new object[] { "30.00", "38.00" }, row);
        }

        [Fact]
        public void TempThresHoldSyncAnswersFalseOnANokReply()
        {
            var before = rig.Query("select TempMin, TempMax from Device where SerialNum = 1")[0];
            Assert.False(rig.ThresholdChange("39.00", "38.00")); // the device refuses a minimum over the maximum
            Assert.Contains("-> TEMPLIMITS1WR,NOK", rig.Device);
            Assert.Equal(before, rig.Query("select TempMin, TempMax from Device where SerialNum = 1")[0]);
        }

        [Fact]
        public void ATerminalViewShowsTheFirstRegisterOfTheDay()
        {
            rig.Execute("delete from Register"); // the start of a day: no registers yet
            var shown = new BlockingCollection<Person>();
            var loaded = new BlockingCollection<List<Person>>();
            var view = new RemoteTerminal();
            view.AddLastRegister += shown.Add;
            view.LoadRegisterList += loaded.Add;
            view.Initialize();
            try
            {
                view.ClientController.Configuration.TerminalConfig.TcpPort = rig.TerminalPort; // its reconnection timer connects here
                rig.WaitFor(() => view.ClientController.Connected, 10, "the terminal view to connect");
                view.LoadTodayRegisters();
                Assert.True(loaded.TryTake(out var list, 10000) && list.Count == 0);

                // The first register reaches the view with a poll; a second comes before the next poll.
                var first = new ManualResetEventSlim();
                view.ClientController.LastRegisterArrived += p => { if (p.Id == "12350") { view.TerminalBusy = true; first.Set(); } };
                rig.Read("1,12350,36.5,24.0");
                Assert.True(first.Wait(20000));
                rig.Read("1,12351,36.6,24.0");
                rig.WaitForRegisters("12351", 1);
                view.TerminalBusy = false;
                rig.WaitFor(() => shown.Any(p => p.Id == "12351"), 15, "the second register in the view");
                Assert.Contains(shown, p => p.Id == "12350");
            }
            finally
            {
                view.TerminalBusy = true;
                view.StopClientController();
                rig.Terminal();
            }
        }

        [Fact]
        public void LocalStatusShowsTheServiceConnectedAndThePortTransmitting()
        {
            rig.WaitFor(() => rig.Query("select LocServSt, LocDevPortSt from LocalStatus").Any(r => (long)r[0] == 1 && (long)r[1] == 2), 10, "LocalStatus 1, 2");
        }
    }

    public class MtcServiceDeviceErrorTests
    {
        [Fact]
        public void ADeviceThatDoesNotAnswerLeavesThePortWithoutTransmitting()
        {
            using (var rig = new MtcServiceRig(3, "1"))
            {
                rig.StartService();
                // Device 5 is in the database but not on the bus.
                rig.Execute("insert into Device (SerialNum, Description, TempMin, TempMax) values (@p0, @p1, @p2, @p3)", 5, "Gone", "28.00", "37.50");
                rig.WaitForTerminalServer();
                rig.Terminal().SendRequest(new TermRequest { RequestType = RequestType.DeviceSync });
                rig.WaitFor(() => rig.Query("select LocDevPortSt from LocalStatus").Any(r => (long)r[0] == 3), 20, "LocDevPortSt withoutTransmitting");
                Assert.DoesNotContain("-> ENTRYGET", rig.Device);
            }
        }
    }
}
