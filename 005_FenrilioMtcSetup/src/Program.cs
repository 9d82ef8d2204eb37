/*
 * Prepares a Windows install when run with /install and a /path argument. It opens the install
 * folder, its service subfolder and a shared configuration folder to the Everyone group, then
 * registers, secures and starts a Windows service through sc. Main reads the arguments and turns
 * failures into the exit code. Install grants folder rights before calling InstallService, and
 * each sc call goes through RunProcess, which raises an exception when sc exits with a non-zero
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace Fenrilio.Mtc.Setup
{
    internal static class Program
    {
        #region Fields

        private const string APP_NAME = "Instalador";
        /// <summary>
        /// Process exit codes returned by Main; only an exception from Install yields RESULT_ERROR.
        /// </summary>
        private const int RESULT_OK = 0;
        private const int RESULT_ERROR = -1;
        private const string SERVICE_NAME = "Fenrilio Mtc Service";
        private const string SERVICE_APP = "fenrilio.mtc.service.exe";

        #endregion

        #region Main

        [STAThread]
        private static int Main(string[] args)
        {
            if (args == null)
            {
                return RESULT_OK;
            }

            if (args.Contains("/install"))
            {
                // Any argument containing "/path" counts, not only one starting with "/path=".
                if (args.Any(a => a.Contains("/path")))
                {
                    try
                    {
                        // For "/path=C:\App" the install folder becomes "C:\App".
                        Install(args.First(a => a.Contains("/path")).Replace("/path=", ""));
                        return RESULT_OK;
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex.Message);
                        return RESULT_ERROR;
                    }
                }
            }

            // Without /install, or with /install but no /path argument, nothing is done and the
            // exit code is still 0.
            return RESULT_OK;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The folder grants run first, so the service is never created if any grant throws; such
        /// exceptions reach Main and end with an error dialog.
        /// </summary>
        private static void Install(string path)
        {
            GrantAccess(path, FileSystemRights.ReadAndExecute);
            GrantAccess(Path.Combine(path, "service"), FileSystemRights.ReadAndExecute);
            GrantAccess(ConfigurationPath(), FileSystemRights.Modify);

            InstallService(path);
        }

        private static void InstallService(string path)
        {
            try
            {
                path = Path.Combine(path, "service");
                // sc requires the space after each "name=" option. The service executable is
                // expected in the "service" subfolder.
                RunProcess("sc", args: $"create \"{SERVICE_NAME}\" binPath= \"{Path.Combine(path, SERVICE_APP)}\" DisplayName= \"{SERVICE_NAME}\" start= auto");
            }
            catch (Exception ex)
            {
                // Creation failures stop the install, while the later sdset and start failures
                // below only show a modal information dialog and continue.
                throw new Exception($"Error al instalar el servicio.\nDetalle: {ex.Message}.");
            }

            // SYSTEM y Administradores con los permisos por defecto; Everyone consulta, inicia y detiene (la app de administración lo reinicia):
            try
            {
                RunProcess("sc", args: $"sdset \"{SERVICE_NAME}\" D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPLOCRRC;;;WD)S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)");
            }
            catch (Exception ex)
            {
                ShowInfo($"Service [Install]: {ex.Message}.");
            }

            // Iniciado por defecto al instalarse.
            try
            {
                RunProcess("sc", args: $"start \"{SERVICE_NAME}\"");
            }
            catch (Exception ex)
            {
                ShowInfo($"Service [Install]: {ex.Message}.");
            }
        }

        private static void ShowError(string msg)
        {
            MessageBox.Show(msg, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static void ShowInfo(string msg)
        {
            MessageBox.Show(msg, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// With waitForExit false the process is left running and its exit code is not checked.
        /// </summary>
        public static void RunProcess(string filename, bool waitForExit = true, string args = "")
        {
            var process = new Process { StartInfo = new ProcessStartInfo
            {
                FileName = filename,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            }};

            process.Start();

            if (waitForExit)
            {
                process.WaitForExit();

                // A non-zero exit code becomes an exception whose message names the command, its
                // arguments and the code.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"{filename} {args} terminó con el código {process.ExitCode}");
                }
            }
        }

        private static string ConfigurationPath()
        {
            // Resolves to a "FenrilioMtc\Configuration\" folder, with a trailing separator, under
            // the machine-wide application data folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenrilioMtc\\Configuration\\");
        }

        private static void GrantAccess(string folder, FileSystemRights rights)
        {
            // The folder must already exist, since reading its access control fails otherwise.
            var info = new DirectoryInfo(folder);
            var access = info.GetAccessControl();

            // The rule targets the Everyone SID. With these inheritance flags it applies to
            // subfolders and files, and InheritOnly keeps it off the folder itself.
            access.AddAccessRule(
                new FileSystemAccessRule(
                    new SecurityIdentifier(
                        WellKnownSidType.WorldSid,
                        null),
                    rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow)
            );

            info.SetAccessControl(access);
        }

        #endregion
    }
}
