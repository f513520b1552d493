using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// A stable id of this machine, for the licence, and its local addresses, for support reports.
    /// </summary>
    public static class HardwareIdHelper
    {
        private static string _cachedId;

        /// <summary>
        /// SHA-256 over the processor id, the board serial and the machine name, shown as
        /// five groups of four hex digits. The same machine always gives the same id.
        /// </summary>
        public static string GetHardwareId()
        {
            if (_cachedId != null) return _cachedId;
            string raw = ReadWmi("Win32_Processor", "ProcessorId") + "|" + ReadWmi("Win32_BaseBoard", "SerialNumber") + "|" + Environment.MachineName;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            string hex = Convert.ToHexString(hash, 0, 10);
            _cachedId = string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            return _cachedId;
        }

        /// <summary>The IPv4 addresses of the network adapters that are up, comma separated.</summary>
        public static string GetLocalIpAddresses()
        {
            try
            {
                var addresses = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .ToList();
                return addresses.Count > 0 ? string.Join(", ", addresses) : "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        private static string ReadWmi(string wmiClass, string property)
        {
            if (!OperatingSystem.IsWindows()) return string.Empty;
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
                foreach (ManagementObject obj in searcher.Get())
                {
                    string value = obj[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value)) return value;
                }
            }
            catch
            {
            }
            return string.Empty;
        }
    }
}
