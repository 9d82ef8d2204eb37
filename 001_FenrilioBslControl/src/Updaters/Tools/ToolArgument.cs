/*
 * One command-line piece, which Updater joins as Name followed by Value with no separator.
 */
namespace Fenrilio.Bsl.Control.Updaters.Tools
{
    public class ToolArgument
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
