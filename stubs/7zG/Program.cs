// Stand-in for 7-Zip's 7zG.exe, which 002 embeds (with 7z.dll) and runs to make and open password-protected zips.
// It hands each call on to Debian's 7z (package p7zip-full): Mono splits the command line like a POSIX shell, so each
// argument is quoted again for it; a bare "-p" (empty password) is dropped and stdin is closed, so that 7z never waits
// for a password. Like 7zG, it prints nothing on success (7z's messages go to stdout, its errors to stderr).
// It returns 7z's exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.dll")))
        {
            Console.Error.WriteLine("7z.dll not found");
            return 2;
        }
        string arguments = string.Join(" ", args.Where(a => a != "-p").Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        var info = new ProcessStartInfo("7z", arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
