/*
 * Failure categories carried in TaskResult.Status. NotError is the zero value, so any result that
 * leaves Status unset reads as NotError.
 */
namespace Fenrilio.Bsl.Control.Enums
{
    public enum StatusError
    {
        NotError,
        WireNotConnected,
        PowerPCBNotConnected,
        WireAndPowerPCBNotConnected,
        WrongFileFormat,
        DJtagNotFound,
        WrongPort,
        Unknown
    }
}
