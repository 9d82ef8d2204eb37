/*
 * Enables or disables a device through the Windows SetupAPI: the present devices of the class are
 * listed, the one with the given instance id gets a global property change, and the class
 * installer applies it. Failures throw Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace NativeSetupDiLib
{
    public static class DeviceHelper
    {
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        public static void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, SetupDiGetClassDevsFlags.Present);
            if (deviceInfoSet == InvalidHandle)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                DeviceInfoData deviceInfo = new DeviceInfoData { Size = Marshal.SizeOf(typeof(DeviceInfoData)) };
                for (int index = 0; SetupDiEnumDeviceInfo(deviceInfoSet, index, ref deviceInfo); index++)
                {
                    StringBuilder id = new StringBuilder(1024);
                    if (!SetupDiGetDeviceInstanceId(deviceInfoSet, ref deviceInfo, id, id.Capacity, out _))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (!string.Equals(id.ToString(), instanceId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    PropertyChangeParameters parameters = new PropertyChangeParameters
                    {
                        Size = 8,
                        DiFunction = DiFunction.PropertyChange,
                        StateChange = enable ? StateChangeAction.Enable : StateChangeAction.Disable,
                        Scope = Scopes.Global,
                        HwProfile = 0
                    };
                    if (!SetupDiSetClassInstallParams(deviceInfoSet, ref deviceInfo, ref parameters, Marshal.SizeOf(typeof(PropertyChangeParameters)))
                        || !SetupDiCallClassInstaller(DiFunction.PropertyChange, deviceInfoSet, ref deviceInfo))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    return;
                }
                throw new Win32Exception("Device not found: " + instanceId);
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, SetupDiGetClassDevsFlags flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref DeviceInfoData deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, ref PropertyChangeParameters classInstallParams, int classInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(DiFunction installFunction, IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
    }
}
