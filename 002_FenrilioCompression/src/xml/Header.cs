/*
 * Top record that pairs one Hardware description with one Firmware description.
 */
namespace Fenrilio.Compression.xml
{
    [System.Serializable]
    public class Header
    {
        public Hardware Hardware { get; set; }
        public Firmware Firmware { get; set; }
    }
}
