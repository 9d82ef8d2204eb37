/*
 * Names one tool file: its resource name, its output file name and its role.
 */
using Fenrilio.Bsl.Control.Enums;

namespace Fenrilio.Bsl.Control.Updaters.Tools
{
    public class Dependence
    {
        public string ResourceName { get; set; }
        public string FileName { get; set; }
        public DependenceType Type { get; set; }
    }
}
