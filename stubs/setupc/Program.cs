// Stand-in for com0com's setupc.exe, which 008's installer runs from DIR\virtualPort to install the virtual serial port
// pair. No driver is installed here: it says which step it was asked for and, for install, which port names.
// It writes to stderr, because the installer redirects stdout and shows none of it.
using System;
using System.Linq;

static class Program
{
  static int Main(string[] args)
  {
    if (args.Length == 0) { Console.Error.WriteLine("setupc: no command"); return 1; }
    var ports = args.Skip(1).Where(a => a.StartsWith("PortName=")).Select(a => a.Substring("PortName=".Length)).ToArray();
    Console.Error.WriteLine("setupc: " + args[0] + (args[0] == "install" ? " pair " + string.Join(" <-> ", ports) : ""));
    return 0;
  }
}
