/*
 * Flashes a firmware file into a SERIE26XX part with BSLDEMO2 and turns the tool's text output
 * into a TaskResult. Execute builds the argument list and runs it through the base Updater. It
 * then scans the captured output for known phrases and may replace the base result with a more
 * specific one.
 */
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.Updaters;
using Fenrilio.Bsl.Control.Updaters.Tools;
using System;
using System.Collections.Generic;

namespace Fenrilio.Bsl.Control.Updaters
{
    public class BSLUpdater : Updater
    {    

        public BSLUpdater() :
            base(Microcontroller.SERIE26XX, ToolType.BSLDEMO2)
        {
  
        }
        
        public TaskResult Execute(string com, string firmwarePath ,bool fastWrite,bool enableExtendedMemory = true)
        {
            // With com "COM3", fastWrite false, extended memory left on and a path of fw.txt, the
            // joined string is ` -cCOM3 -m1 +epv  -x  "fw.txt"`, including the doubled spaces.
            List<ToolArgument> argumentList = new List<ToolArgument>
            {
                new ToolArgument { Name = " -c", Value = com },
                new ToolArgument { Name = " -m", Value = "1"},
                new ToolArgument { Name = " +epv ", Value = ""}                
            };

            if(enableExtendedMemory)
            {
                argumentList.Add(new ToolArgument { Name = " -x ", Value = "" });
            }

            if(fastWrite)
            {
                argumentList.Add(new ToolArgument {Name = " -s2 ", Value = "" }); //Enable Speed 2
            }

            // The path is wrapped in quotes so a path containing spaces stays one argument. It is
            // added last so it follows every switch.
            argumentList.Add(new ToolArgument
            {
                Name = " ",
                Value = "\"" + firmwarePath + "\""
            });

            TaskResult baseResult = Execute(argumentList, true);

            // Empty output skips the scan, and this includes every base failure, since those carry
            // an empty OutPutString. Output that matches no phrase also keeps the base result,
            // which reports success if the process ran.
            if (!string.IsNullOrEmpty(baseResult.OutPutString))
            {
                // The checks run in this order and each one replaces baseResult, so a later match
                // wins. For example, output containing both "failed" and "completed" ends as a
                // success.
                if (baseResult.OutPutString.Contains("Device with boot loader connected?"))
                {
                    baseResult = new TaskResult
                    {
                        Message = String.Format("Ocurrió un error en el proceso. Respuesta: {0}", baseResult.OutPutString),
                        Success = false,
                        Status = StatusError.Unknown,
                        OutPutString = baseResult.OutPutString
                    };
                }
                if (baseResult.OutPutString.Contains("failed"))
                {
                    baseResult = new TaskResult
                    {
                        Message = String.Format("Ocurrió un error en el proceso. Respuesta: {0}", baseResult.OutPutString),
                        Success = false,
                        Status = StatusError.Unknown,
                        OutPutString = baseResult.OutPutString
                    };
                }
                if (baseResult.OutPutString.Contains("Error: 7"))
                {
                    baseResult = new TaskResult
                    {
                        Message = String.Format("Ocurrió un error en el proceso. Respuesta: {0}", baseResult.OutPutString),
                        Success = false,
                        Status = StatusError.Unknown,
                        OutPutString = baseResult.OutPutString
                    };
                }
                if (baseResult.OutPutString.Contains("completed"))
                {
                    baseResult = new TaskResult
                    {
                        Message = "El proceso de actualización se completó con éxito",
                        Success = true,
                        Status = StatusError.NotError,
                        OutPutString = baseResult.OutPutString
                    };
                }
            }
            return baseResult;
        }
    }
}
