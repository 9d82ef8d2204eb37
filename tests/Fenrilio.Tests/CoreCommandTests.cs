using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using fenrilio.mtc.core.command;
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.staff;
using Xunit;

namespace Fenrilio.Tests
{
    /// <summary>
    /// Serial commands on one end of a socat pty pair; the test plays the device on the other end.
    /// Checksums were worked out by hand (XOR of the characters before '*').
    /// </summary>
    public class CoreCommandTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "core-pty-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly SerialPort port;
        private readonly SerialPort device;

        public CoreCommandTests()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
            Directory.CreateDirectory(dir);
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={dir}/port pty,raw,echo=0,link={dir}/device") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(dir + "/port") && File.Exists(dir + "/device")); i++)
                Thread.Sleep(50);
            port = OpenPty(dir + "/port");
            device = OpenPty(dir + "/device");
            device.NewLine = "\r\n";
            device.ReadTimeout = 3000;
        }

        /// <summary>
        /// Mono's SerialPort.Open also sets the DTR line, which a pty refuses; this opens the pty
        /// through Mono's own serial stream and leaves out that one step.
        /// </summary>
        private static SerialPort OpenPty(string path)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Type streamType = typeof(SerialPort).Assembly.GetType("System.IO.Ports.SerialPortStream");
            object stream = FormatterServices.GetUninitializedObject(streamType);
            streamType.GetField("fd", flags).SetValue(stream, streamType.GetMethod("open_serial", flags).Invoke(null, new object[] { path }));
            var port = new SerialPort(path);
            typeof(SerialPort).GetField("stream", flags).SetValue(port, stream);
            typeof(SerialPort).GetField("is_open", flags).SetValue(port, true);
            return port;
        }

        public void Dispose()
        {
            port.Close();
            device.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Reads one frame per reply and answers it with that line (null: stays silent).
        /// </summary>
        private Task<List<string>> Device(params string[] replies)
        {
            return Task.Run(() =>
            {
                var frames = new List<string>();
                foreach (string reply in replies)
                {
                    frames.Add(device.ReadLine());
                    if (reply != null)
                        device.Write(reply + "\r\n");
                }
                return frames;
            });
        }

        [Fact]
        public async Task ReplyIsParsedIntoResponse()
        {
            var rtcRd = new RTCRD();
            var responses = new List<Response>();
            rtcRd.ResponseReceived += responses.Add;
            var frames = Device("RTCRD,12:30:05,18/12/2026*5A");

            Assert.True(rtcRd.Write(port, 1));

            Assert.Equal("RTCRD,1*4E", Assert.Single(await frames));
            Response response = Assert.Single(responses);
            Assert.Equal("RTCRD", response.Name);
            Assert.Equal(1, response.Address);
            Assert.Equal("RTCRD,12:30:05,18/12/2026", response.Body);
            Assert.Equal("5A", response.CRC);
            Assert.Equal(CrcState.Ok, response.StateCrc);
            Assert.Equal(RespState.OK, response.State);
            Assert.Equal("RTCRD,12:30:05,18/12/2026*5A", response.Frame);
            Assert.Equal(new DateTime(2026, 12, 18, 12, 30, 5), rtcRd.Date);
        }

        [Fact]
        public async Task NokReplyAndBadChecksumAreFlagged()
        {
            var getInc = new GETINC();
            Response nok = null;
            getInc.ResponseReceived += r => nok = r;
            var frames = Device("GETINC,NOK*74");
            Assert.True(getInc.Write(port, 4));
            Assert.Equal("GETINC,4*0A", Assert.Single(await frames));
            Assert.Equal(RespState.NOK, nok.State);
            Assert.Equal(CrcState.Ok, nok.StateCrc);

            var rtcRd = new RTCRD();
            Response bad = null;
            rtcRd.ResponseReceived += r => bad = r;
            frames = Device("RTCRD,12:30:05,18/12/2026*00");
            Assert.True(rtcRd.Write(port, 1));
            await frames;
            Assert.Equal(CrcState.Fail, bad.StateCrc);
            Assert.Equal("00", bad.CRC);
        }

        [Fact]
        public async Task CardReadIsFreedBeforeItIsReported()
        {
            var entryGet = new ENTRYGET();
            Response card = null;
            entryGet.ResponseReceived += r => card = r;
            var frames = Device("ENTRYGET,12:30:05,18/12/2026,12345,36.5,24.0*10", "FREEENTRY,OK*68");

            Assert.True(entryGet.Write(port, 3));

            Assert.Equal(new[] { "ENTRYGET,3*1D", "FREEENTRY,3*5F" }, await frames);
            Assert.Equal("ENTRYGET,12:30:05,18/12/2026,12345,36.5,24.0", card.Body);
            Assert.Equal("12345", entryGet.Id);
            Assert.Equal("36.5", entryGet.Temperature);
            Assert.Equal(DeviceState.OperOK, entryGet.DevState);
        }

        [Fact]
        public async Task UnreadableReplyIsNokAndFreesNoStaleEntry()
        {
            var entryGet = new ENTRYGET();
            Response card = null;
            entryGet.ResponseReceived += r => card = r;
            var frames = Device("ENTRYGET,12:30:05,18/12/2026,12345,36.5,24.0*10", "FREEENTRY,OK*68");
            Assert.True(entryGet.Write(port, 3));
            await frames;

            card = null;
            frames = Device("ENTRYGET,12:31:00,18/12/2026*0F");
            Assert.True(entryGet.Write(port, 3));
            Assert.Equal("ENTRYGET,3*1D", Assert.Single(await frames));
            Assert.NotNull(card);
            Assert.Equal(RespState.NOK, card.State);
            Assert.Equal("0", entryGet.Id);
            Assert.Null(entryGet.Temperature);

            var limitsRd = new TEMPLIMITS1RD();
            Response limits = null;
            limitsRd.ResponseReceived += r => limits = r;
            frames = Device("TEMPLIMITS1RD,NOK*4B");
            Assert.True(limitsRd.Write(port, 3));
            Assert.Equal("TEMPLIMITS1RD,3*32", Assert.Single(await frames));
            Assert.Equal(RespState.NOK, limits.State);
        }

        [Fact]
        public async Task NegativeAcknowledgementIsNotOk()
        {
            var prodRst = new PRODRST();
            var frames = Device("PRODRST,NOK*3A");
            Assert.True(prodRst.Write(port, 6));
            Assert.Equal("PRODRST,6*46", Assert.Single(await frames));
            Assert.Equal(RespState.NOK, prodRst.State);

            var rtcWr = new RTCWR();
            frames = Device("RTCWR,NOK*26", "RTCWR,OK*68");
            Assert.True(rtcWr.Write(port, 6, "12:30:05", "18/12/2026"));
            Assert.Equal(RespState.NOK, rtcWr.State);
            Assert.True(rtcWr.Write(port, 6, "12:30:05", "18/12/2026"));
            Assert.Equal(RespState.OK, rtcWr.State);
            Assert.Equal(new[] { "RTCWR,6,12:30:05,18/12/2026*53", "RTCWR,6,12:30:05,18/12/2026*53" }, await frames);

            // A refused staff clear loads no cards: the run ends on its timeout.
            var staff = new StaffController();
            bool timedOut = false;
            staff.StaffSyncTimeOut += () => timedOut = true;
            frames = Device("STAFFCLR,NOK*7D");
            staff.Execute(new StaffSyncArg { ComPort = port, Device = new Device { SerialNumber = 6 }, Cards = new List<long> { 12345 } });
            Assert.Equal("STAFFCLR,6,1*1C", Assert.Single(await frames));
            TestHelpers.WaitFor(() => timedOut); // executed is set just before the event is raised
            device.ReadTimeout = 500;
            Assert.Throws<TimeoutException>(() => device.ReadLine());
        }

        [Fact]
        public async Task SilentDeviceAndClosedPortAreReported()
        {
            var entryGet = new ENTRYGET();
            bool silent = false, closed = false, answered = false;
            entryGet.DeviceWithoutTransmitting += () => silent = true;
            entryGet.SerialPortClosed += () => closed = true;
            entryGet.ResponseReceived += r => answered = true;
            var frames = Device((string)null);

            Assert.True(entryGet.Write(port, 5));
            Assert.Equal("ENTRYGET,5*1B", Assert.Single(await frames));
            Assert.True(silent);
            Assert.False(answered);

            port.Close();
            Assert.False(entryGet.Write(port, 5));
            Assert.True(closed);
        }
    }
}
