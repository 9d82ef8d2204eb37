/*
 * Holds a port name and an UpdateRequired flag.
 */
namespace Fenrilio.Bsl.Control.Updaters
{
    public class PortDetected
    {
        public string Name { get; set; }
        public bool UpdateRequired { get; set; }
    }
}
