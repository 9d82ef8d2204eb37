/*
 * TCP server run state; Stopped is zero, the default value.
 */
namespace Fenrilio.Virtual.TORMENEX.tcp.enums
{
    public enum ServerState
    {
        Stopped = 0,
        Started,
    }
}
