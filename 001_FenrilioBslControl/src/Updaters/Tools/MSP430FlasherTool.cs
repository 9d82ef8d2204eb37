/*
 * Describes MSP430Flasher as an executable plus the MSP430.dll library. On Export it writes both
 * files from embedded byte arrays into one temporary folder named after the tool. ToolPath points
 * at the executable, which Updater runs. DeleteTemporary later removes both files because both are
 * listed in ResourceDependence.
 */
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.interfaces;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Fenrilio.Bsl.Control.Updaters.Tools
{
    public class MSP430FlasherTool : UpdateTool, IUpdateTool
    {
        public MSP430FlasherTool()
        {
            Tool = ToolType.MSP430Flasher;
            ResourceDependence = new List<Dependence>
            {
                new Dependence
                {
                    FileName = "MSP430Flasher.exe",
                    ResourceName = "MSP430Flasher",
                    Type = DependenceType.Executable
                },
                new Dependence
                {
                    FileName = "MSP430.dll",
                    ResourceName = "MSP430",
                    Type = DependenceType.Library
                }
            };
        }

        public override bool Export()
        {
            try
            {
                if(CreateTemporary())
                {
                    string ExecuteFileName = ResourceDependence.First(a => a.Type == DependenceType.Executable).FileName;
                    ToolPath = Path.Combine(TempFolder,ExecuteFileName);

                    ExportResource(TOOLS.MSP430Flasher, ToolPath);

                    //Exporting library
                    string LibraryFileName = ResourceDependence.First(a => a.Type == DependenceType.Library).FileName;
                    // The DLL is written beside the executable, which puts it in the application
                    // folder that Windows searches when the executable loads its libraries.
                    string LibraryPath = Path.Combine(TempFolder, LibraryFileName);
                    ExportResource(TOOLS.MSP430, LibraryPath);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // If the library write fails after the executable was written, Export returns
                // false and the executable is left in the folder.
                return false;
            }
        }
    }
}
