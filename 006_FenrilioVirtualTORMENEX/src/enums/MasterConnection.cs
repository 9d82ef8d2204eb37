/*
 * Ways a master can connect: over TCP or over a serial line.
 */
namespace Fenrilio.Virtual.TORMENEX.enums
{
    public enum MasterConnection
    {
        Tcp,
        Serial
    }
}
