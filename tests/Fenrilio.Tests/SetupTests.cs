using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Fenrilio.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Without both /install and /path=DIR the installers do nothing and exit 0. They run with no display, so an
        /// error box would end them with another exit code, and 008 prints each web application and rule it writes.
        /// </summary>
        [Theory]
        [InlineData("Fenrilio.Mtc.Setup.exe", "")]
        [InlineData("Fenrilio.Mtc.Setup.exe", "/install")]
        [InlineData("Fenrilio.Virtual.TORMENEX.Setup.exe", "")]
        [InlineData("Fenrilio.Virtual.TORMENEX.Setup.exe", "/install")]
        [InlineData("Fenrilio.Virtual.TORMENEX.Setup.exe", "/path=/tmp/setup-test")]
        public void InstallerWithoutInstallAndPathDoesNothing(string installer, string args)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, installer)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables.Remove("DISPLAY");
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal("", output);
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// 008 run while its service already exists and runs (the sc stand-in's table in a temporary SC_STATE, with the
        /// test's own pid as the service's): sc create fails, so the install stops with the error box (here, with no
        /// display, another exit code than 0) before the virtual port. The UWS stand-in's metabase is put back after.
        /// </summary>
        [Fact]
        public void VirtualTormenexInstallerFailsWhenTheServiceAlreadyExists()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SetupTests"), state = Path.Combine(dir, "sc");
            string service = Path.Combine(state, "FENRILIO Virtual TORMENEX");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(service);
            Directory.CreateDirectory(Path.Combine(dir, "web"));
            Directory.CreateDirectory(Path.Combine(dir, "virtualPort"));
            File.Copy(Path.Combine(MtcServiceRig.Root, "stubs/setupc/bin/Debug/net48/setupc.exe"), Path.Combine(dir, "virtualPort", "setupc.exe"));
            File.WriteAllText(Path.Combine(service, "binPath"), Path.Combine(dir, "service", "Fenrilio.Virtual.TORMENEX.Service.exe"));
            File.WriteAllText(Path.Combine(service, "pid"), Process.GetCurrentProcess().Id.ToString());
            string metabase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "UltiDev", "Metabase.txt");
            string saved = File.Exists(metabase) ? File.ReadAllText(metabase) : null;

            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fenrilio.Virtual.TORMENEX.Setup.exe")}\" /install /path={dir}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables.Remove("DISPLAY");
            start.EnvironmentVariables["SC_STATE"] = state;
            start.EnvironmentVariables["PATH"] = Path.Combine(MtcServiceRig.Root, "stubs/sc") + ":" + start.EnvironmentVariables["PATH"];
            try
            {
                using (var process = Process.Start(start))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    Assert.True(process.WaitForExit(60000));
                    Assert.Contains("[SC] CreateService FAILED 1073", output);
                    Assert.DoesNotContain("setupc: install", output);
                    Assert.NotEqual(0, process.ExitCode);
                }
            }
            finally
            {
                if (saved != null) File.WriteAllText(metabase, saved);
                else if (File.Exists(metabase)) File.Delete(metabase);
            }
        }
    }
}
