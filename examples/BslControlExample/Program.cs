// Example for 001: lists the connected FETs, then flashes a firmware file on one port with both updaters.
// Usage: BslControlExample.exe [COM port] [TI-TXT file]; without a file it writes a small one to the temp folder.
using System;
using System.IO;
using Fenrilio.Bsl.Control.Enums;
using Fenrilio.Bsl.Control.Updaters;

static class Program
{
    static void Main(string[] args)
    {
        string com = args.Length > 0 ? args[0] : "COM3";
        string firmware = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "example-firmware.txt");
        if (args.Length < 2)
        {
            File.WriteAllText(firmware, "@C000\n31 40 00 04 B2 40 80 5A 20 01\n@FFFE\n00 C0\nq\n");
        }

        foreach (PortDetected port in new MSP430Updater(Microcontroller.SERIE54XXJTAG).GetPortList())
        {
            Console.WriteLine("FET on {0}, update required: {1}", port.Name, port.UpdateRequired);
        }

        TaskResult jtag = new MSP430Updater(Microcontroller.SERIE54XXJTAG).Execute(com, firmware);
        Console.WriteLine("MSP430Updater on {0}: {1}, {2}: {3}", com, jtag.Success, jtag.Status, jtag.Message);

        TaskResult bsl = new BSLUpdater().Execute(com, firmware, true);
        Console.WriteLine("BSLUpdater on {0}: {1}, {2}: {3}", com, bsl.Success, bsl.Status, bsl.Message);
    }
}
