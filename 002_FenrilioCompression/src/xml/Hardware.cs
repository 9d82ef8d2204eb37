/*
 * Hardware description holding product name and version as plain strings.
 */
namespace Fenrilio.Compression.xml
{
    [System.Serializable]
    public class Hardware
    {
        public string Product { get; set; }
        public string Version { get; set; }
    }
}
