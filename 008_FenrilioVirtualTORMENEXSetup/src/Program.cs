/*
 * Installs the product from a command line carrying /install and a /path argument. Main passes the
 * install folder to Install, which runs four steps in order: it registers a static-file web
 * application through the UWS Metabase API, then creates and starts a Windows service with sc,
 * then recreates four firewall port rules, then runs the setupc.exe tool from the install folder.
 * Each step wraps its failures in an exception with a Spanish message. The first failure stops the
 * remaining steps, reaches Main, is shown in a message box, and turns into exit code -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using Fenrilio.Virtual.TORMENEX.Setup.Properties;
using UWS.Configuration;
using WindowsFirewallHelper;
using WindowsFirewallHelper.Exceptions;
using UWS.Framework;

namespace Fenrilio.Virtual.TORMENEX.Setup
{
    static class Program
    {
        const string APP_NAME = "Instalador";
        const int RESULT_OK = 0;
        const int RESULT_ERROR = -1;
        /// <summary>
        /// Port 8085 is used by both the web application's listen address and the "VRGI APP"
        /// firewall rule.
        /// </summary>
        const ushort WEB_PORT = 8085;
        const ushort WCF_PORT = 8000;
        const ushort MASTER_PORT = 5254;
        const ushort SLAVES_PORT = 5252; 

        const string WEB_APP_NAME = "FENRILIO Virtual TORMENEX";
        const string SERVICE_NAME = "FENRILIO Virtual TORMENEX";
        const string SERVICE_APP = "Fenrilio.Virtual.TORMENEX.Service.exe";

        static int Main(string[] args)
        {
            // A run that does not ask to install does nothing and still exits with success. This
            // covers null args and any arguments other than /install plus /path.
            if (args == null) return RESULT_OK;

            // "/install" must match one whole argument. "/path" only needs to appear inside an
            // argument.
            if (args.Contains("/install") && args.Any(a => a.Contains("/path")))
            {
                // For example, "/path=C:\App" gives "C:\App". Only the first argument that
                // contains "/path" is used.
                try { Install(args.First(a => a.Contains("/path")).Replace("/path=", "")); return RESULT_OK; }
                catch(Exception ex) { ShowError(ex.Message); return RESULT_ERROR; }
            }

            return RESULT_OK;
        }

        private static void Install(string path)
        {
            // Applications that already carry WEB_APP_NAME are unregistered first, so running the
            // installer again leaves one registration instead of duplicates.
            try
            {
                //remove any existing web applications by name
                foreach (var app in Metabase.GetAllApplications(true))
                    if (app.UIApplicationName.Equals(WEB_APP_NAME))
                        Metabase.UnregisterApplication(app.ID);

                //Create a web application.
                var webApp = Metabase.GetWebAppEntry(Guid.NewGuid());
                webApp.AllowDirectoryListing = false;
                webApp.AppType = ApplicationType.AppTypeStaticFile;
                webApp.ApplicationName = WEB_APP_NAME;
                webApp.PhysicalDirectory = Path.Combine(path, "web");
                // With an empty virtual directory, the site is served at the root of port 8085
                // from the "web" subfolder.
                webApp.VirtualDirectory = string.Empty;

                //add listening address for our new web application
                webApp.ListenAddresses.Add(new ListenAddress(WEB_PORT));
                
                //register and start our new application
                Metabase.RegisterApplication(RuntimeVersion.DotNet_4, true, ProcessIdentity.Default, webApp);   
            }
            catch(Exception ex)
            { throw new Exception("Error al instalar UltiDev Web Server: " + ex.Message); }

            // These steps run only after the web application has registered. Their order matters
            // because each one throws and stops the ones after it.
            InstallService(path);
            ManageFireWallRules();
            InstallVirtualCom(path);
        }
        private static void ManageFireWallRules()
        {
            try
            {
                // If the firewall service is stopped, no rules are added and no error is raised.
                if (!FirewallManager.IsServiceRunning) return;

                // Every rule follows the same pattern: remove any rule with that name, then add a
                // fresh TCP allow rule for the Domain, Private and Public profiles.
                // SingleOrDefault throws if two rules share a name, and that exception is wrapped
                // below.
                var rule = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "VRGI WCF");
                if (rule != null) FirewallManager.Instance.Rules.Remove(rule);
                rule = FirewallManager.Instance.CreatePortRule(
                    FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
                    "VRGI WCF",
                    FirewallAction.Allow,
                    WCF_PORT,
                    FirewallProtocol.TCP);
                FirewallManager.Instance.Rules.Add(rule);

                rule = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "VRGI APP");
                if (rule != null) FirewallManager.Instance.Rules.Remove(rule);
                rule = FirewallManager.Instance.CreatePortRule(
                    FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
                    "VRGI APP",
                    FirewallAction.Allow,
                    WEB_PORT,
                    FirewallProtocol.TCP);
                FirewallManager.Instance.Rules.Add(rule);

                rule = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "VRGI MASTER");
                if (rule != null) FirewallManager.Instance.Rules.Remove(rule);
                rule = FirewallManager.Instance.CreatePortRule(
                    FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
                    "VRGI MASTER",
                    FirewallAction.Allow,
                    MASTER_PORT,
                    FirewallProtocol.TCP);
                FirewallManager.Instance.Rules.Add(rule);

                rule = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "VRGI SLAVES");
                if (rule != null) FirewallManager.Instance.Rules.Remove(rule);
                rule = FirewallManager.Instance.CreatePortRule(
                    FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
                    "VRGI SLAVES",
                    FirewallAction.Allow,
                    SLAVES_PORT,
                    FirewallProtocol.TCP);
                FirewallManager.Instance.Rules.Add(rule);
            }
            catch (FirewallWASInvalidProtocolException ex)
            { throw new Exception("Error al configurar el firewall.\nDetalle: " + ex.Message + "."); }
            catch (FirewallWASNotSupportedException ex)
            { throw new Exception("Error al configurar el firewall.\nDetalle: " + ex.Message + "."); }
            catch (Exception ex)
            { throw new Exception("Error al configurar el firewall.\nDetalle: " + ex.Message + "."); }
        }
        /// <summary>
        /// Each setupc.exe command must exit with 0. A nonzero exit aborts the rest of the
        /// sequence, so "install" only runs after uninstall, preinstall, update and infclean have
        /// all succeeded.
        /// </summary>
        private static void InstallVirtualCom(string path)
        {
            try
            {
                var exe = Path.Combine(path, @"virtualPort\setupc.exe");
                RunProcess(exe, true, "uninstall");
                RunProcess(exe, true, "preinstall");
                RunProcess(exe, true, "update");
                RunProcess(exe, true, "infclean");
                RunProcess(exe, true, "install PortName=COM# PortName=COMM");
            }
            catch(Exception ex)
            { throw new Exception("Error al instalar el puerto virtual.\nDetalle: " + ex.Message + "."); }
        }
        /// <summary>
        /// If service creation fails, the whole install fails. If only the start fails, the user
        /// sees an informational message and the install continues with the firewall and virtual
        /// port steps.
        /// </summary>
        private static void InstallService(string path)
        {
            try
            {
                path = Path.Combine(path, "service");
                // sc expects each option name to include its '=' and the value to follow after a
                // space, as in "binPath= "..."". Both the name and the path are quoted because
                // they contain spaces.
                RunProcess("sc", true, "create \"" + SERVICE_NAME + "\" binPath= \"" +  Path.Combine(path, SERVICE_APP) + "\" DisplayName= \"" + SERVICE_NAME + "\" start= auto");    
            }
            catch (Exception ex) 
            { throw new Exception("Error al instalar el servicio.\nDetalle: " + ex.Message + ".");  }
            
            try
            { RunProcess("sc", true, "start \"" + SERVICE_NAME + "\"");  }
            catch (Exception ex) 
            { ShowInfo("Service [Install]: " + ex.Message + "."); }            
        }

        private static void ShowError(string msg)
        { MessageBox.Show(msg, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        private static void ShowInfo(string msg)
        { MessageBox.Show(msg, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information); }

        /// <summary>
        /// Standard output is read to the end before WaitForExit. This stops a chatty child from
        /// blocking on a full pipe while the installer waits for it to exit.
        /// </summary>
        public static void RunProcess(string filename, bool waitForExit = true, string args = "")
        {
            var psi = new ProcessStartInfo { FileName = filename, Arguments = args, CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = new Process() { StartInfo = psi })
            {
                process.Start();

                // When waitForExit is false, the exit code is never checked and the Process object
                // is disposed right after starting. Every caller here passes true.
                if (waitForExit)
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // The message includes the command line and exit code, for example "sc start
                    // ... terminó con el código 5".
                    if (process.ExitCode != 0) throw new Exception(filename + " " + args + " terminó con el código " + process.ExitCode);
                }
            }
        }
    }
}
