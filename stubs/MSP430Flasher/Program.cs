// Stand-in for TI's MSP430Flasher.exe, the MSP-FET programmer that 001 embeds (with MSP430.dll) and runs for SERIE54XXJTAG boards.
// It drives no device. A FET is connected on each port listed in the environment variable STUB_MSP430_PORTS
// (comma-separated, e.g. "COM3,COM4"); those also listed in STUB_MSP430_FW_UPDATE need a FET firmware update.
// Firmware files may be TI-TXT or Intel HEX. It prints the tool's messages for what it finds and exits with its exit code.
// Arguments as the library passes them: "-i DETECT", or "-i COMn -j fast -w file -v -s -z[RESET]".
using System;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string port = null, file = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-i") port = args[i + 1];
            if (args[i] == "-w") file = args[i + 1];
        }
        string[] ports = List("STUB_MSP430_PORTS");
        string[] updates = List("STUB_MSP430_FW_UPDATE");

        Console.WriteLine("* MSP430 Flasher stand-in");
        if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSP430.dll")))
        {
            return Exit(1, "MSP430.dll not found");
        }
        if (ports.Length == 0)
        {
            return Exit(1, "Couldn't find any connected USB FETs!");
        }
        if (port == "DETECT")
        {
            Console.WriteLine("* Checking for available FET debuggers:");
            for (int i = 0; i < ports.Length; i++)
            {
                Console.WriteLine(" - {0}: MSP-FET @ {1}{2}", i + 1, ports[i], updates.Contains(ports[i]) ? " (FW update needed)" : "");
            }
            return Exit(0, null);
        }
        if (!ports.Contains(port))
        {
            return Exit(1, "Couldn't find available FET on port " + port);
        }

        Console.WriteLine("* Found USB FET @ {0} <- Selected", port);
        Console.WriteLine("* Initializing interface @ {0}...done", port);
        if (FirmwareFile.ReadTiTxt(file) == null && FirmwareFile.ReadIntelHex(file) < 0)
        {
            return Exit(59, "File type could not be identified");
        }
        Console.WriteLine("* Loading file into device...done");
        if (args.Contains("-v")) Console.WriteLine("* Verifying memory ({0})...done", Path.GetFileName(file));
        if (args.Any(a => a.StartsWith("-z"))) Console.WriteLine("* Resetting target device...done");
        return Exit(0, null);
    }

    static string[] List(string variable)
    {
        return (Environment.GetEnvironmentVariable(variable) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    static int Exit(int code, string error)
    {
        if (error != null)
        {
            Console.WriteLine("# Exit: {0}", code);
            Console.WriteLine("# ERROR: {0}", error);
        }
        Console.WriteLine("* Driver      : closed ({0})", error == null ? "No error" : "Internal error");
        return code;
    }
}
