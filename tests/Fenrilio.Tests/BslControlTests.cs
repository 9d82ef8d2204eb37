using System;
using System.IO;
using System.Linq;
using Fenrilio.Bsl.Control;
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.Updaters;
using Xunit;

namespace Fenrilio.Tests
{
    // The stand-ins under stubs/ take the connected ports from STUB_MSP430_PORTS and the FETs that need an update from
    // STUB_MSP430_FW_UPDATE; the tools that the library writes to the temp folder inherit them.
    public class BslControlTests
    {
        private const string TiTxt = "@C000\n31 40 00 04 B2 40 80 5A 20 01\n@FFFE\n00 C0\nq\n";

        private static string Firmware(string content, string name = "firmware.txt")
        {
            string folder = Path.Combine(Path.GetTempPath(), "BslControlTests");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static void Ports(string connected, string updateNeeded = null)
        {
            Environment.SetEnvironmentVariable("STUB_MSP430_PORTS", connected);
            Environment.SetEnvironmentVariable("STUB_MSP430_FW_UPDATE", updateNeeded);
        }

        [Fact]
        public void UsbSeriesHasNoTool()
        {
            var updater = new Updater(Microcontroller.SERIE54XXUSB, ToolType.MSP430Flasher);

            Assert.Null(updater.UpdateTool);
            Assert.False(updater.TaskResult.Success);
            Assert.Equal("No se encontró una herramienta para ese microcontrolador", updater.TaskResult.Message);
        }

        [Fact]
        public void BslUpdaterFlashesTiTxtOnAConnectedPort()
        {
            Ports("COM1");

            TaskResult result = new BSLUpdater().Execute("COM1", Firmware(TiTxt), true);

            Assert.True(result.Success, result.OutPutString);
            Assert.Equal(StatusError.NotError, result.Status);
            Assert.Contains("Programming completed", result.OutPutString);
        }

        [Fact]
        public void BslUpdaterFailsOnAFileThatIsNotTiTxt()
        {
            Ports("COM1");

            TaskResult result = new BSLUpdater().Execute("COM1", Firmware("not a firmware file\n"), true);

            Assert.False(result.Success);
            Assert.Equal(StatusError.Unknown, result.Status);
        }

        [Fact]
        public void GetPortListReturnsTheConnectedFetsAndWhichNeedAnUpdate()
        {
            Ports("COM3,COM12", "COM12");

            var ports = new MSP430Updater(Microcontroller.SERIE54XXJTAG).GetPortList();

            Assert.Equal(new[] { "COM3:False", "COM12:True" }, ports.Select(p => p.Name + ":" + p.UpdateRequired));
        }

        [Fact]
        public void Msp430UpdaterFlashesTiTxtOnAConnectedPort()
        {
            Ports("COM3");

            TaskResult result = new MSP430Updater(Microcontroller.SERIE54XXJTAG).Execute("COM3", Firmware(TiTxt));

            Assert.True(result.Success, result.OutPutString);
            Assert.Equal(StatusError.NotError, result.Status);
        }

        [Fact]
        public void Msp430UpdaterFlashesAFileWhosePathHasASpace()
        {
            Ports("COM3");

            TaskResult result = new MSP430Updater(Microcontroller.SERIE54XXJTAG).Execute("COM3", Firmware(TiTxt, "firmware 2.txt"));

            Assert.True(result.Success, result.OutPutString);
        }

        [Fact]
        public void Msp430UpdaterFlashesAfterListingThePorts()
        {
            Ports("COM3");
            var updater = new MSP430Updater(Microcontroller.SERIE54XXJTAG);

            Assert.Single(updater.GetPortList());
            TaskResult result = updater.Execute("COM3", Firmware(TiTxt));

            Assert.True(result.Success, result.OutPutString);
        }

        [Theory]
        [InlineData("COM3", "COM3", "not a firmware file\n", StatusError.WrongFileFormat)]
        [InlineData("COM3", "COM4", TiTxt, StatusError.WrongPort)]
        [InlineData("", "COM3", TiTxt, StatusError.DJtagNotFound)]
        public void Msp430UpdaterClassifiesTheToolsErrors(string connected, string com, string firmware, StatusError expected)
        {
            Ports(connected);

            TaskResult result = new MSP430Updater(Microcontroller.SERIE54XXJTAG).Execute(com, Firmware(firmware));

            Assert.False(result.Success);
            Assert.Equal(expected, result.Status);
        }
    }
}
