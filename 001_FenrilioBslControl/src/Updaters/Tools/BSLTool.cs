/*
 * Describes BSLDEMO2 as a single embedded executable. On Export it writes the executable's bytes
 * to BSLDEMO2.exe inside a temporary folder named after the tool, and sets ToolPath so that
 * Updater can run it.
 */
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Fenrilio.Bsl.Control.Updaters.Tools
{
    public class BSLTool : UpdateTool,IUpdateTool
    {
        public BSLTool()
        {
            Tool = ToolType.BSLDEMO2;
            ResourceDependence = new List<Dependence>
            {
                new Dependence
                {
                    FileName = "BSLDEMO2.exe",
                    ResourceName = "BSLDEMO2",
                    Type = DependenceType.Executable
                }
            };
        }

        public override bool Export()
        {            
            try
            {
                if(CreateTemporary())
                {                    
                    // First throws if no Executable entry exists. The catch below turns that,
                    // along with any folder or write error, into a false return.
                    string ExecuteFileName = ResourceDependence.First(a => a.Type == DependenceType.Executable).FileName;
                    ToolPath = Path.Combine(TempFolder, ExecuteFileName);

                    ExportResource(TOOLS.BSLDEMO2, ToolPath);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}
