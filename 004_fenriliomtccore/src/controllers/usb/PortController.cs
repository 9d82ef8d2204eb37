/*
 * Controls USB mass storage on this machine in two layers: registry values under HKLM, and
 * enabling or disabling one matching USB device found through WMI. The constructor checks
 * administrator rights once and takes a snapshot of the USB logical devices. Enable,
 * EnableReadOnly and Disable each store two numbers, write them through SetValues, then toggle the
 * device with the given id. Registry writes happen only for an administrator, while the device
 * toggle is attempted either way, and IsEnable and IsReadOnly read the values back.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace fenrilio.mtc.core.controllers.usb {
	public class PortController {
		private readonly String Regpath = "System\\CurrentControlSet\\Services\\USBSTOR";
		private readonly String ControlRegPath = "System\\CurrentControlSet\\Control";
		private readonly String ReadAndWriteRegPath = "System\\CurrentControlSet\\Control\\StorageDevicePolicies";

		/// <summary>
		/// Taken once at construction; every registry write and IsEnable depend on it, so rights
		/// gained later are not seen by this instance.
		/// </summary>
		private Boolean isAdmin;
		private RegistryKey Regkey;
		private RegistryKey RegKey2;

		private Int32 startValue;
		private Int32 writeProtectValue;

		/// <summary>
		/// Logical devices list
		/// </summary>
		private List<ManagementBaseObject> LogicalDevices;

		[DllImport("shell32", EntryPoint = "IsUserAnAdmin")]
		private static extern Boolean IsUserAnAdmin();

		/// <summary>
		/// The device list is queried only here, so a device plugged in after construction stays
		/// unknown to GetDeviceId and the toggles until a new instance is made.
		/// </summary>
		public PortController() {
			this.isAdmin = IsUserAnAdmin();
			// initialize logical devices list
			LogicalDevices = GetLogicalDevices();
		}

		/// <summary>
		/// Habilita el puerto.
		/// </summary>
		/// <param name="devId">Device id.</param>
		public void Enable(String devId) {
			this.startValue = 3;
			this.writeProtectValue = 0;

			this.SetValues();
			this.EnableLogicalDevice(devId);
		}

		/// <summary>
		/// Habilita el puerto con permisos de solo lectura.
		/// </summary>
		/// <param name="devId">Device id.</param>
		public void EnableReadOnly(String devId) {
			this.startValue = 3;
			this.writeProtectValue = 1;

			this.SetValues();
			this.EnableLogicalDevice(devId);
		}

		/// <summary>
		/// Deshabilita el puerto.
		/// </summary>
		public void Disable(String devId) {
			// Enable and EnableReadOnly both write Start 3 and differ only in WriteProtect, 0 or
			// 1; Disable writes 4, which IsEnable reports as not enabled.
			this.startValue = 4;
			this.writeProtectValue = 0;

			this.SetValues();
			this.DisableLogicalDevice(devId);
		}

		/// <summary>
		/// Determina si el puerto está habilitado.
		/// </summary>
		/// <returns><c>true</c> if is enabled; otherwise, <c>false</c>.</returns>
		public Boolean IsEnable() {
			if (this.isAdmin) {
				this.Regkey?.Close();
				this.Regkey = Registry.LocalMachine.OpenSubKey(this.Regpath, true);
				return Convert.ToInt32(this.Regkey.GetValue("Start")) == 3;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Determina si el puerto está habilitado con permisos de solo lectura.
		/// </summary>
		/// <returns><c>true</c> if is read only; otherwise, <c>false</c>.</returns>
		public Boolean IsReadOnly() {
			try {
				// RegKey2 is assigned only inside SetValues, so until an administrator has called
				// Enable, EnableReadOnly or Disable on this instance it is null and the catch
				// yields false.
				return Convert.ToInt32(this.RegKey2.GetValue("WriteProtect")) == 1;
			} catch (NullReferenceException) {
				return false;
			}
		}

		private void SetValues() {
			if (this.isAdmin) {
				this.Regkey?.Close();
				this.Regkey = Registry.LocalMachine.OpenSubKey(this.Regpath, true);
				this.Regkey.SetValue("Start", this.startValue);
				this.RegKey2?.Close();
				this.RegKey2 = Registry.LocalMachine.OpenSubKey(this.ControlRegPath, true);
				// Creating StorageDevicePolicies first makes sure the OpenSubKey below finds it,
				// since OpenSubKey returns null for a missing key.
				this.RegKey2.CreateSubKey("StorageDevicePolicies").Close();

				this.RegKey2.Close();
				this.RegKey2 = Registry.LocalMachine.OpenSubKey(this.ReadAndWriteRegPath, true);
				this.RegKey2.SetValue("WriteProtect", this.writeProtectValue);
			}
		}

		/// <summary>
		/// Gets the device identifier.
		/// </summary>
		/// <returns>The device identifier.</returns>
		/// <param name="portName">Port name.</param>
		public String GetDeviceId(String portName) {
			// Returns the first device whose id contains USB, whose status contains OK and whose
			// caption contains portName, or an empty string; an empty id matches no device in the
			// toggles, which then change only the registry.
			foreach (ManagementBaseObject o in this.LogicalDevices) {
				if (o.GetPropertyValue("DeviceID").ToString().Contains("USB") && o.GetPropertyValue("Status").ToString().Contains("OK") && o.GetPropertyValue("Caption").ToString().Contains(portName)) {
					return o.GetPropertyValue("DeviceID").ToString();
				} else {
					continue;
				}
			}
			return "";
		}

		private void DisableLogicalDevice(String devId) {
			// Needs an exact DeviceID match; if the call throws, the loop tries the next matching
			// entry, and it stops after the first call that succeeds.
			foreach (ManagementBaseObject o in this.LogicalDevices) {
				if (o.GetPropertyValue("DeviceID").ToString().Contains("USB") && o.GetPropertyValue("DeviceID").Equals(devId) && o.GetPropertyValue("Status").ToString().Contains("OK")) {
					try {
						Guid classGuid = new Guid(o.GetPropertyValue("ClassGuid").ToString());
						String devicePath = o.GetPropertyValue("DeviceID").ToString();
						NativeSetupDiLib.DeviceHelper.SetDeviceEnabled(classGuid, devicePath, false);
						break;
					} catch {
						continue;
					}
				} else {
					continue;
				}
			}
		}

		private void EnableLogicalDevice(String devId) {
			foreach (ManagementBaseObject o in this.LogicalDevices) {
				if (o.GetPropertyValue("DeviceID").ToString().Contains("USB") && o.GetPropertyValue("DeviceID").Equals(devId) && o.GetPropertyValue("Status").ToString().Contains("OK")) {
					try {
						Guid classGuid = new Guid(o.GetPropertyValue("ClassGuid").ToString());
						String devicePath = o.GetPropertyValue("DeviceID").ToString();
						NativeSetupDiLib.DeviceHelper.SetDeviceEnabled(classGuid, devicePath, true);
						break;
					} catch {
						continue;
					}
				} else {
					continue;
				}
			}
		}

		private List<ManagementBaseObject> GetLogicalDevices() {
			List<ManagementBaseObject> devices = new List<ManagementBaseObject>();
			ManagementObjectCollection objCollection;
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "Select * From CIM_LogicalDevice")) {
				objCollection = searcher.Get();
			}

			// Only entries whose DeviceID contains USB are kept, and the collection is disposed
			// after its items are copied into the list.
			foreach (ManagementObject item in objCollection) {
				if (item.GetPropertyValue("DeviceID").ToString().Contains("USB")) {
					devices.Add(item);
				} else {
					continue;
				}
			}

			objCollection.Dispose();
			return devices;
		}
	}
}
