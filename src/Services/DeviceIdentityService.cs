/*
 * Derives a per-computer identifier. The Windows MachineGuid, or when that cannot be read a string
 * built from the machine name and OS version, is joined with a fixed salt and the OS bitness, then
 * SHA-256 hashed and written as lowercase hex.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace PelneVel.Desktop.Services;

public static class DeviceIdentityService
{
    private const string NamespaceSalt = "PelneVel.Desktop.Device.v1";

    public static string DeviceName => Environment.MachineName;

    /// <summary>
    /// Computed once per process on first access: 64 lowercase hex characters.
    /// </summary>
    public static string DeviceHash { get; } = BuildDeviceHash();

    private static string BuildDeviceHash()
    {
        var machineGuid = ReadMachineGuid();
        var raw = $"{NamespaceSalt}|{machineGuid}|{Environment.Is64BitOperatingSystem}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>
    /// Tries the 64-bit registry view, then the 32-bit one, and ignores read errors in both. The
    /// fallback string includes the OS version, so on such a machine the hash changes when that
    /// version string changes.
    /// </summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        catch
        {
        }

        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        catch
        {
        }

        return "fallback|" + Environment.MachineName + "|" + Environment.OSVersion.VersionString;
    }
}
