/*
 * Contract that Updater fulfils: the chosen tool, the latest result, and running that tool with a
 * list of arguments.
 */
using Fenrilio.Bsl.Control.Updaters.Tools;
using Fenrilio.Bsl.Control.Updaters;
using System.Collections.Generic;

namespace Fenrilio.Bsl.Control.interfaces
{
    public interface IUpdater
    {
        IUpdateTool UpdateTool { get; }
        TaskResult TaskResult { get; }
        TaskResult Execute(List<ToolArgument> arguments, bool expectOutput = false);
    }
}
