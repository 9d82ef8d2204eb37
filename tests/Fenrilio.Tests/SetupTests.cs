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
    }
}
