// Stand-in for TI's BSLDEMO2.exe, the MSP430 bootstrap-loader programmer that 001 embeds and runs for SERIE26XX boards.
// It drives no device. A board answers on each port listed in the environment variable STUB_MSP430_PORTS
// (comma-separated, e.g. "COM3,COM4"); the firmware file must be TI-TXT. It prints the tool's messages for what it finds.
// Arguments as the library passes them: -cCOMn -m1 +epv [-x] [-s2] "file".
using System;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string port = null, file = null, speed = null;
        foreach (string a in args)
        {
            if (a.StartsWith("-c")) port = a.Substring(2);
            else if (a.StartsWith("-m")) Console.WriteLine("Number of mass erase cycles set to {0}.", a.Substring(2));
            else if (a.StartsWith("-s")) speed = a.Substring(2);
            else if (!a.StartsWith("-") && !a.StartsWith("+")) file = a;
        }

        string[] ports = (Environment.GetEnvironmentVariable("STUB_MSP430_PORTS") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (!ports.Contains(port))
        {
            Console.WriteLine("ERROR: Synchronization failed!");
            Console.WriteLine("Device with boot loader connected?");
            return 1;
        }

        Console.WriteLine("Mass Erase...");
        Console.WriteLine("Transmit standard password...");
        if (speed == "1" || speed == "2")
        {
            Console.WriteLine("Change Baudrate from 9600 to {0} Baud (Mode: {1})", speed == "1" ? 19200 : 38400, speed);
        }
        Console.WriteLine("Program \"{0}\"...", file);

        var segments = FirmwareFile.ReadTiTxt(file);
        if (segments == null)
        {
            Console.WriteLine("ERROR: Verification failed!");
            return 1;
        }

        int total = 0;
        foreach (var segment in segments)
        {
            for (int i = 0; i < segment.Value.Count; i += 240)
            {
                int n = Math.Min(240, segment.Value.Count - i);
                Console.WriteLine("Program starting at {0:x4}, {1} bytes... Error: 0", segment.Key + i, n);
                total += n;
            }
        }
        Console.WriteLine("{0} bytes programmed.", total);
        Console.WriteLine("Verify... already done during programming.");
        Console.WriteLine("Programming completed.");
        return 0;
    }
}
