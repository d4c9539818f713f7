using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// Computes the hardware ID that entitlements are bound to: a SHA-256 hash of this machine's
    /// identifiers (processor, board and disk serials where WMI runs, else the machine name,
    /// user and OS).
    /// </summary>
    public static class DeviceFingerprintService
    {
        private static string _cached;

        public static string GetDeviceFingerprint()
        {
            if (_cached != null) return _cached;

            string ids;
            try
            {
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                ids = string.Join("|",
                    ReadWmi("Win32_Processor", "ProcessorId"),
                    ReadWmi("Win32_BaseBoard", "SerialNumber"),
                    ReadWmi("Win32_DiskDrive", "SerialNumber"));
            }
            catch
            {
                ids = string.Join("|", Environment.MachineName, Environment.UserName, Environment.OSVersion.Platform);
            }

            _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ids)));
            return _cached;
        }

        private static string ReadWmi(string wmiClass, string property)
        {
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            return searcher.Get().Cast<System.Management.ManagementObject>()
                .Select(o => o[property]?.ToString()?.Trim())
                .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
        }
    }
}
