/*
 * Formats for showing traffic bytes: ASCII text or hexadecimal.
 */
namespace Fenrilio.Virtual.TORMENEX.enums
{
    public enum TrafficFormat
    {
        Ascii,
        Hexa
    }
}
