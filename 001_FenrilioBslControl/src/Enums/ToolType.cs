/*
 * Names the flashing tool, and its name also becomes the tool's temporary folder name.
 */
namespace Fenrilio.Bsl.Control.Enums
{
    public enum ToolType
    {
        BSLDEMO2,
        MSP430Flasher,
    }
}
