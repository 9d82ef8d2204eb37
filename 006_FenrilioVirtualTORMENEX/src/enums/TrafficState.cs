/*
 * Result states for a traffic exchange: OK, timeout or unknown.
 */
namespace Fenrilio.Virtual.TORMENEX.enums
{
    public enum TrafficState
    {
        OK,
        TIMEOUT,
        UNKNOWN
    }
}
