/*
 * Lists what Updater needs from a tool: where it lives, which files belong to it, and how to write
 * and remove them.
 */
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.Updaters.Tools;
using System.Collections.Generic;

namespace Fenrilio.Bsl.Control.interfaces
{
    public interface IUpdateTool
    {
        ToolType Tool { get; }
        List<Dependence> ResourceDependence { get;}
        string TempFolder { get; }
        string ToolPath { get; }
        bool Export();
        void DeleteTemporary();
    }
}
