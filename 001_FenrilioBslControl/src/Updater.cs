/*
 * Picks and unpacks a flashing tool for a microcontroller series, runs it as a hidden process and
 * wraps the outcome in a TaskResult. The constructor pairs the series with the requested ToolType
 * and keeps the tool only when the pair matches. It then calls Export to write the tool to disk,
 * and any failure leaves UpdateTool null with a failure TaskResult. Execute re-exports the tool if
 * needed, joins the arguments into one string, runs the tool, captures standard output and deletes
 * the temporary files.
 */
using Fenrilio.Bsl.Control.Updaters;
using Fenrilio.Bsl.Control.Updaters.Tools;
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Fenrilio.Bsl.Control
{
    public class Updater : IUpdater
    {
        public TaskResult TaskResult { get; private set; }
        public IUpdateTool UpdateTool { get; private set; }

        public Updater(Microcontroller micro,ToolType tool)
        {
            // Only SERIE26XX with BSLDEMO2 and SERIE54XXJTAG with MSP430Flasher keep a tool.
            // SERIE54XXUSB gets none whichever tool is asked for.
            switch(micro)
            {
                case Microcontroller.SERIE26XX:
                    UpdateTool = new BSLTool();
                    if (tool != ToolType.BSLDEMO2)
                    {
                        UpdateTool = null;
                    }
                    break;
                case Microcontroller.SERIE54XXJTAG:
                    UpdateTool = new MSP430FlasherTool();
                    if (tool != ToolType.MSP430Flasher)
                    {
                        UpdateTool = null;
                    }
                    
                    break;
                case Microcontroller.SERIE54XXUSB:
                    UpdateTool = null;
                    if (tool != ToolType.MSP430Flasher)
                    {
                        UpdateTool = null;
                    }
                    break;
                default:
                    UpdateTool = null;
                    break;
            }

            // After a successful export, TaskResult stays null until Execute runs. Both failure
            // paths set it here, so Execute can return it when UpdateTool is null.
            if (UpdateTool != null)
            {
                if(!UpdateTool.Export())
                {
                    UpdateTool = null;
                    TaskResult = new TaskResult { Message = "Ocurrió un error al exportar la herramienta", Success = false,OutPutString ="" };
                }
            }
            else
            {
                TaskResult = new TaskResult { Message = "No se encontró una herramienta para ese microcontrolador", Success = false, OutPutString = "" };
            }
        }

        public TaskResult Execute(List<ToolArgument> arguments,bool expectOutput = false)
        {
            if (UpdateTool != null)
            {
                // Cada ejecución borra la herramienta al terminar (DeleteTemporary): la siguiente la vuelve a exportar
                if (!File.Exists(UpdateTool.ToolPath))
                {
                    UpdateTool.Export();
                }

                string strArgument = "";
                
                // Pieces are joined with no separator, so each Name must carry its own spaces. For
                // example, Name " -c" with Value "COM3" adds " -cCOM3".
                foreach (ToolArgument t in arguments)
                {
                    strArgument += string.Format("{0}{1}", t.Name, t.Value);
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo();                 

                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.UseShellExecute = false;

                processStartInfo.FileName = UpdateTool.ToolPath;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processStartInfo.Arguments = strArgument;

                string output = "";

                try
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo = processStartInfo;
                        p.Start();
                        // Output is read to the end before WaitForExit, so the child process never
                        // blocks on a full output pipe while this side waits for it to exit.
                        output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(); 
                    }

                    // Success here means only that the process started and exited. Neither the
                    // exit code nor the output text is checked at this level.
                    TaskResult = new TaskResult() { Message = "El proceso se ejecutó con éxito", Success = true, OutPutString = output };
                }
                catch(Exception)
                {
                    TaskResult = new TaskResult() { Message = "Ocurrió un error en el proceso de ejecución de la herramienta", Success = false,OutPutString = output };
                }
                // This runs after both the success and the exception paths, so the tool files are
                // removed even when the process could not start.
                UpdateTool.DeleteTemporary();
            }
            return TaskResult;
        }
    }
}
