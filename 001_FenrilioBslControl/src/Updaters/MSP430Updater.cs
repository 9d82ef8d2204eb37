/*
 * Wraps the MSP430 Flasher tool for one microcontroller. Detect runs the tool's detection command,
 * GetPortList scans that output for ports, and Execute flashes, verifies and resets the board,
 * then turns the output into a result. Both parsers first remove every space and newline, so each
 * marker they look for is written without spaces. A flash counts as successful only when the
 * driver-closed marker appears, no known error pattern matches and no Exit:59 appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.Updaters.Tools;

namespace Fenrilio.Bsl.Control.Updaters
{
    public class MSP430Updater : Updater
    {
        public MSP430Updater(Microcontroller micro) : base(micro,ToolType.MSP430Flasher) { }

        public TaskResult Detect()
        {
            var args = new List<ToolArgument>() 
                   { new ToolArgument() { Name = "-i ", Value = "DETECT" } };

            return base.Execute(args, true);
        }

        public List<PortDetected> GetPortList()
        {
            List<PortDetected> ports = new List<PortDetected>();

            var detection = this.Detect();

            if (!string.IsNullOrEmpty(detection.OutPutString))
            {
                string str = detection.OutPutString.Replace(" ", "");
                str = str.Replace(Environment.NewLine, "");

                for (int i = 0; i < str.Length; i++)
                {
                    // The count of 1 makes this check only position i for an "@". Because the test
                    // is > 0, an "@" at index 0 is never counted.
                    if (str.IndexOf("@", i, 1) > 0)
                    {
                        // Takes the five characters after the "@" as the port name. If the fifth
                        // is not a digit, int.Parse throws and the name is cut to four characters:
                        // "COM12" is kept whole, while "COM3U" becomes "COM3".
                        string portName = str.Substring(i + 1, 5);

                        try
                        {
                            int.Parse(portName.Substring(4, 1));
                        }
                        catch { portName = portName.Substring(0, 4); }

                        // The port is flagged only when "updateneeded" falls within the 22
                        // characters that start at the "@".
                        bool updateRequired = str.Substring(i, 22).Contains("updateneeded");
                        ports.Add(new PortDetected() { Name = portName, UpdateRequired = updateRequired });
                    }

                }
            }

            return ports;
        }

        public TaskResult Execute(string com, string firmwarePath)
        {
            // Each name carries its own spacing, so the base Execute can join the names and values
            // directly into one command line; the firmware path is quoted, so a space in it does not split it.
            var args = new List<ToolArgument>() 
                   { new ToolArgument() { Name = " -i ", Value = com },  // COM
                    new ToolArgument() { Name = " -j ", Value = "fast" },    // Interface
                    new ToolArgument() { Name = " -w ", Value = "\"" + firmwarePath + "\"" }, 
                    new ToolArgument() { Name = " -v ", Value = "" }, 
                    new ToolArgument() { Name = " -s ", Value = "" }, 
                    new ToolArgument() { Name = " -z",  Value = "[RESET]"}};

            var ret = base.Execute(args, true);

            // If the tool gave no output, the base result is returned unchanged and no status is
            // classified.
            if (!string.IsNullOrEmpty(ret.OutPutString))
            {
                string str = ret.OutPutString.Replace(" ", "");
                str = str.Replace(Environment.NewLine, "");
                // This marker means a normal close, not an error; success needs it together with
                // an Unknown status and no Exit:59, which stays Unknown for a message not recognized.
                bool driverClosed = str.Contains("Driver:closed(Noerror)");
                StatusError se = this.GetStatusError(str);

                if (driverClosed && se == StatusError.Unknown && !str.Contains("Exit:59"))
                {
                    ret = new TaskResult()
                    {
                        Message = "El proceso de actualización se completó con éxito",
                        Success = true,
                        Status = StatusError.NotError,
                        OutPutString = ret.OutPutString
                    };
                }
                else
                {
                    ret = new TaskResult()
                    {
                        Message = string.Format("Ocurrió un error en el proceso. Respuesta: {0}", ret.OutPutString),
                        Success = false,
                        Status = se,
                        OutPutString = ret.OutPutString
                    };
                }
            }

            return ret;
        }

        /// <summary>
        /// The checks run in order and a later match overwrites an earlier one, so Exit:19 takes
        /// precedence over all others. Inside Exit:59, an erase failure takes precedence over an
        /// unidentified file type. If nothing matches, the result is Unknown.
        /// </summary>
        private StatusError GetStatusError(string str)
        {
            StatusError se = StatusError.Unknown;

            if (str.Contains("Couldn'tfindanyconnectedUSBFETs!"))
            { se = StatusError.DJtagNotFound; }

            if (str.Contains("Couldn'tfindavailableFET"))
            { se = StatusError.WrongPort; }

            if (str.Contains("Exit:16"))
            { se = StatusError.WireNotConnected; }

            if (str.Contains("Exit:59"))
            { 
                se = StatusError.Unknown;

                if (str.Contains("Filetypecouldnotbeidentified"))
                    { se = StatusError.WrongFileFormat; }

                if (str.Contains("Couldnoterasedevicememory"))
                    { se = StatusError.PowerPCBNotConnected; }
            }

            if (str.Contains("Exit:19"))
            { se = StatusError.WireAndPowerPCBNotConnected; }

            return se;
        }
    }
}
