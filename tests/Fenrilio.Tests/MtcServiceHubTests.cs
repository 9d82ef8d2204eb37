/*
 * The MTC service as a hub (ServiceMode 1) and as a client (ServiceMode 2) on this machine, each in
 * its own mount namespace: the client's stand-in device is polled for the hub, and the hub's
 * terminal requests reach it.
 */
using System;
using System.Linq;
using System.Threading;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.controllers.terminal;
using Xunit;

namespace Fenrilio.Tests
{
    /// <summary>A hub with device 1 and twelve people (card 12345 with an employee id), and a client whose bus has devices 1 and 2.</summary>
    public sealed class MtcHubFixture : IDisposable
    {
        public readonly MtcServiceRig Hub = new MtcServiceRig(1, null).StartService();
        public readonly MtcServiceRig Client;
        public readonly TerminalController Terminal;

        public MtcHubFixture()
        {
            Seed(Hub);
            Client = new MtcServiceRig(2, "1,2", Hub.HubPort).StartService();
            Client.WaitFor(() => Client.Device.Contains("<- ENTRYGET,1*"), 30, "the client to poll device 1");
            Hub.WaitForTerminalServer();
            Terminal = Hub.Terminal();
        }

        public static void Seed(MtcServiceRig hub)
        {
            hub.Execute("insert into Device (SerialNum, Description, TempMin, TempMax) values (@p0, @p1, @p2, @p3)", 1, "Door", "28.00", "37.50");
            foreach (var card in MtcStandaloneFixture.Cards)
                hub.Execute("insert into Person (Rfid, Name, EmpId) values (@p0, @p1, @p2)", card, "Person " + card, card == 12345 ? (object)7 : DBNull.Value);
        }

        public void Dispose()
        {
            Client.Dispose();
            Hub.Dispose();
        }
    }

    public class MtcServiceHubTests : IClassFixture<MtcHubFixture>
    {
        private readonly MtcServiceRig hub, client;
        private readonly TerminalController terminal;

        public MtcServiceHubTests(MtcHubFixture fixture)
        {
            hub = fixture.Hub;
            client = fixture.Client;
            terminal = fixture.Terminal;
        }

        [Fact]
        public void CardReadOnAClientDeviceBecomesAHubRegister_AndTheAttendanceStepLogsItsError()
        {
            client.Read("1,12345,36.5,24.0");
            var register = hub.WaitForRegisters("12345", 1)[0];
            Assert.Equal("Person 12345", register.Name);
            Assert.Empty(client.Query("select * from Register"));
            // Card 12345 has an employee id, so the hub asks SQL Server, which does not answer here.
            hub.WaitFor(() => System.IO.File.ReadAllText(hub.LogFile).Contains("Error: GetConnection"), 20, "the attendance step's error in the hub's log");
        }

        [Fact]
        public void ClientPollsTheDevicesThatTheHubLists_AndDeviceSyncReloadsThem()
        {
            Assert.DoesNotContain("<- ENTRYGET,2*", client.Device);
            hub.Execute("insert into Device (SerialNum, Description, TempMin, TempMax) values (@p0, @p1, @p2, @p3)", 2, "Back door", "28.00", "37.50");
            terminal.SendRequest(new TermRequest { RequestType = RequestType.DeviceSync });
            client.WaitFor(() => client.Device.Contains("<- ENTRYGET,2*"), 20, "the client to poll device 2");
        }

        [Fact]
        public void StaffSyncAskedOfTheHubReachesTheDevice()
        {
            int loaded = MtcServiceRig.Count(client.Device, "-> GETINC,12");
            terminal.SendRequest(new TermRequest { RequestType = RequestType.StaffSync });
            client.WaitFor(() => MtcServiceRig.Count(client.Device, "-> GETINC,12") > loaded, 40, "the device to hold 12 cards");
            var staff = client.Device.Split('\n').Last(l => l.StartsWith("device 1: staff = ")).Substring(18).Trim();
            Assert.Equal(MtcStandaloneFixture.Cards.OrderBy(c => c), staff.Split(',').Select(long.Parse).OrderBy(c => c));
        }

        [Fact]
        public void RtcSyncAskedOfTheHubSetsTheDeviceClock()
        {
            int written = MtcServiceRig.Count(client.Device, "<- RTCWR,1,");
            terminal.SendRequest(new TermRequest { RequestType = RequestType.RtcSync });
            client.WaitFor(() => MtcServiceRig.Count(client.Device, "<- RTCWR,1,") > written, 20, "RTCWR on device 1");
            client.WaitFor(() => client.Device.Substring(client.Device.LastIndexOf("<- RTCWR,1,")).Contains("<- RTCRD,1*"), 10, "RTCRD after RTCWR");
        }

        [Fact]
        public void QuickPassThroughTheHubStoresANoCardRegisterInTheHub()
        {
            Assert.True(client.QuickPass("Hub visitor", "1,0,36.2,23.0"));
            var register = hub.Today().Single(p => p.Name == "Hub visitor");
            Assert.Equal("0", register.Id);
            Assert.Equal(2, register.RegType); // NoCard
        }

        [Fact]
        public void QuickPassThatNobodyTakesAnswersFalse()
        {
            Assert.False(client.QuickPass("Nobody", null, 40));
            Assert.DoesNotContain(hub.Today(), p => p.Name == "Nobody");
        }

        [Fact]
        public void AQuickPassWithoutADeviceLeavesTheClientPolling()
        {
            terminal.SendRequest(new TermRequestParametrized<QuickPassInfo> { RequestType = RequestType.QuickPass, Argument = new QuickPassInfo { Name = "No device" } });
            client.WaitFor(() => client.Service.Contains("Error: Device client data received deserialize process."), 10, "the client to refuse the quick pass");
            client.Read("1,12350,36.5,24.0");
            hub.WaitForRegisters("12350", 1);
        }

        [Fact]
        public void TempThresHoldSyncThroughTheHubUpdatesTheHubsDevice()
        {
            Assert.True(hub.ThresholdChange("30.00", "38.00"));
            Assert.Contains("-> TEMPLIMITS1RD,30.00,38.00", client.Device);
            Assert.Equal(new object[] { "30.00", "38.00" }, hub.Query("select TempMin, TempMax from Device where SerialNum = 1")[0]);
        }
    }

    public class MtcServiceHubAwayTests
    {
        [Fact]
        public void AClientStartedBeforeTheHubConnects_ReadsWaitWhileTheHubIsAway_BufferedResponsesAreSentOnReconnect_TheHubPushesTheClockInAnEvenHour()
        {
            using (var hub = new MtcServiceRig(1, null))
            {
                using (var client = new MtcServiceRig(2, "1", hub.HubPort).StartService())
                {
                    hub.StartService();
                    MtcHubFixture.Seed(hub);
                    client.WaitFor(() => client.Service.Contains("Device client data received."), 20, "the client to connect and get the hub's device list");
                    hub.WaitForTerminalServer();
                    hub.Terminal().SendRequest(new TermRequest { RequestType = RequestType.DeviceSync });
                    client.WaitFor(() => client.Device.Contains("<- ENTRYGET,1*"), 30, "the client to poll device 1");
                    // The client's own clock write, once after its first poll, may still be to come.
                    client.WaitFor(() => client.Device.Contains("<- RTCWR,1,"), 20, "the client's first clock write");
                    int disconnections = MtcServiceRig.Count(client.Service, "Device client disconnected.");
                    hub.StopService();
                    client.WaitFor(() => MtcServiceRig.Count(client.Service, "Device client disconnected.") > disconnections, 20, "the client to see the hub go");

                    // The client stops polling, so a read waits on the device; a response whose
                    // sending failed waits in the client's Buffer table.
                    client.Read("1,12347,36.5,24.0");
                    var body = DateTime.Now.ToString("'ENTRYGET,'HH:mm:ss,dd/MM/yyyy',12348,36.6,24.0,0'");
                    var crc = fenrilio.mtc.core.Utils.AsciiChecksum(body);
                    client.Execute("insert into Buffer (RequestType, Name, Address, State, Body, CRC, StateCrc, Frame) values (0, 'ENTRYGET', 1, 0, @p0, @p1, 0, @p2)", body, crc, body + "*" + crc);
                    int clockWrites = MtcServiceRig.Count(client.Device, "<- RTCWR,1,");

                    hub.StartService();
                    hub.WaitForTerminalServer();
                    hub.Terminal();
                    hub.WaitForRegisters("12348", 1);
                    hub.WaitForRegisters("12347", 1);
                    client.WaitFor(() => client.Query("select count(*) from Buffer")[0][0] is long n && n == 0, 10, "an empty Buffer");
                    if (DateTime.Now.Hour % 2 == 0)
                        client.WaitFor(() => MtcServiceRig.Count(client.Device, "<- RTCWR,1,") > clockWrites, 10, "the hub's clock push");
                    else
                    {
                        Thread.Sleep(3000);
                        Assert.Equal(clockWrites, MtcServiceRig.Count(client.Device, "<- RTCWR,1,"));
                    }
                }
            }
        }
    }
}
