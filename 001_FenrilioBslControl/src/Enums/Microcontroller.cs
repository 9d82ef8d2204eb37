/*
 * Selects the microcontroller series, which Updater maps to one flashing tool or to none.
 */
namespace Fenrilio.Bsl.Control.Enums
{
    public enum Microcontroller
    {
        SERIE26XX,
        SERIE54XXJTAG,
        SERIE54XXUSB
    }
}
