/*
 * Wraps five stdcall exports of the native setup.dll that install, update, clean up and uninstall
 * a pair of virtual COM ports. Every wrapper except Install discards the native boolean result.
 */
using Fenrilio.Virtual.TORMENEX.interfaces;
using System.Runtime.InteropServices;

namespace Fenrilio.Virtual.TORMENEX.controllers
{
    public class VirtualCOMController : IVirtualCOM
    {
        [DllImport(@"setup.dll", EntryPoint = "PreInstallPort", CallingConvention = CallingConvention.StdCall)]
        static extern bool PreInstallPort();
        [DllImport(@"setup.dll", EntryPoint = "UpdatePort", CallingConvention = CallingConvention.StdCall)]
        static extern bool UpdatePort();
        [DllImport(@"setup.dll", EntryPoint = "CleanInf", CallingConvention = CallingConvention.StdCall)]
        static extern bool CleanInf();
        /// <summary>
        /// The strings use DllImport's default ANSI marshalling.
        /// </summary>
        [DllImport(@"setup.dll", EntryPoint = "InstallPort", CallingConvention = CallingConvention.StdCall)]
        static extern bool InstallPort(string portNameA, string portNameB);
        [DllImport(@"setup.dll", EntryPoint = "UninstallPort", CallingConvention = CallingConvention.StdCall)]
        static extern bool UninstallPort();

        public void Uninstall()
        {
            UninstallPort();
        }

        public void PreInstall()
        {
            PreInstallPort();
        }

        public void Update()
        {
            UpdatePort();
        }

        public void CleanPreviousInf()
        {
            CleanInf();
        }

        public bool Install(string portNameA, string portNameB)
        {
            // Each name gets the "PortName=" prefix, so "COM5" is passed as "PortName=COM5".
            string paramA = $"PortName={portNameA}";
            string paramB = $"PortName={portNameB}";
            return InstallPort(paramA, paramB);
        }
    }
}
