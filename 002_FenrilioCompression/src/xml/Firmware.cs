/*
 * Firmware description holding version, release date and build characteristic, all as plain
 * strings.
 */
namespace Fenrilio.Compression.xml
{
    [System.Serializable]
    public class Firmware
    {
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public string CompilationCharacteristic { get; set; }
    }
}
