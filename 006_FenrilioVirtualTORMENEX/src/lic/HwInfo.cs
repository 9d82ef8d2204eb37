/*
 * Hardware identifiers for the activation code: processor id, disk serial number and MAC address
 * (hex, no separators). They come from WMI; where WMI isn't there (Mono), from what the machine
 * offers: the CPUID signature in /proc/cpuinfo, a block device serial (else /etc/machine-id) and
 * the first active network interface. Each result has at least 4 characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace Fenrilio.Virtual.TORMENEX.lic
{
    public static class HwInfo
    {
        public static string GetProcessorId()
        {
            string id = Wmi("select ProcessorId from Win32_Processor", "ProcessorId");
            if (id == null && File.Exists("/proc/cpuinfo"))
            {
                var info = File.ReadAllLines("/proc/cpuinfo").Select(l => l.Split(':')).Where(p => p.Length == 2)
                               .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                int family = int.Parse(info["cpu family"]), model = int.Parse(info["model"]), stepping = int.Parse(info["stepping"]);
                int signature = stepping | (model & 0xF) << 4 | Math.Min(family, 15) << 8 | (model >> 4) << 16 | Math.Max(family - 15, 0) << 20;
                id = signature.ToString("X8");
            }
            return Pad(id);
        }

        public static string GetHDDSerialNo()
        {
            string serial = Wmi("select SerialNumber from Win32_PhysicalMedia", "SerialNumber");
            if (serial == null && Directory.Exists("/sys/block"))
            {
                serial = Directory.GetDirectories("/sys/block").OrderBy(d => d)
                             .SelectMany(d => new[] { Path.Combine(d, "device", "serial"), Path.Combine(d, "serial") })
                             .Where(File.Exists).Select(f => File.ReadAllText(f).Trim()).FirstOrDefault(s => s.Length > 0);
                if (serial == null && File.Exists("/etc/machine-id"))
                    serial = File.ReadAllText("/etc/machine-id").Trim();
            }
            return Pad(serial);
        }

        public static string GetMACAddress()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                          .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0))
                          .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1).FirstOrDefault();
            return Pad(nic?.GetPhysicalAddress().ToString());
        }

        private static string Wmi(string query, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        string value = item[property]?.ToString().Trim();
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch { }
            return null;
        }

        private static string Pad(string value)
        {
            return (value ?? "").PadLeft(4, '0');
        }
    }
}
