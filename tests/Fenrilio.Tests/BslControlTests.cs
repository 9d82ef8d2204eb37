using Fenrilio.Bsl.Control;
using Fenrilio.Bsl.Control.Enums;
using Xunit;

namespace Fenrilio.Tests
{
    public class BslControlTests
    {
        [Fact]
        public void UsbSeriesHasNoTool()
        {
            var updater = new Updater(Microcontroller.SERIE54XXUSB, ToolType.MSP430Flasher);

            Assert.Null(updater.UpdateTool);
            Assert.False(updater.TaskResult.Success);
            Assert.Equal("No se encontró una herramienta para ese microcontrolador", updater.TaskResult.Message);
        }
    }
}
