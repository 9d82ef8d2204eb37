/*
 * Outcome of one tool run. Status stays NotError wherever a result leaves it unset, as Updater
 * does.
 */
using Fenrilio.Bsl.Control.Enums;

namespace Fenrilio.Bsl.Control.Updaters
{
    public class TaskResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public StatusError Status { get; set; }
        public string OutPutString { get; set; }
    }
}
