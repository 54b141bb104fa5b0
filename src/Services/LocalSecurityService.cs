/*
 * Persists the device licence and a random integrity key as files under the data directory. Both
 * are encrypted with Windows DPAPI for the current user plus fixed extra entropy, so only that
 * user account can decrypt them. SaveLicense stamps the record with this device's hash, and
 * TryLoadLicense rejects the record unless that hash still matches.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelneVel.Desktop.Services;

internal sealed class LocalLicenseRecord
{
    public int UserId { get; set; }
    public long LicenseId { get; set; }
    public string LicenseLast4 { get; set; } = string.Empty;
    public string DeviceHash { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public DateTime ActivatedAt { get; set; }
}

public static class LocalSecurityService
{
    /// <summary>
    /// Must stay identical for saving and loading, because changing it makes every existing file
    /// undecryptable.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("PelneVel.Desktop.v1");

    private static string LicensePath => Path.Combine(AppPaths.DataDirectory, "license.cache");
    private static string IntegrityKeyPath => Path.Combine(AppPaths.DataDirectory, "integrity.key");

    public static void SaveLicense(int userId, long licenseId, string last4)
    {
        var record = new LocalLicenseRecord
        {
            UserId = userId,
            LicenseId = licenseId,
            LicenseLast4 = last4 ?? string.Empty,
            DeviceHash = DeviceIdentityService.DeviceHash,
            DeviceName = DeviceIdentityService.DeviceName,
            ActivatedAt = DateTime.Now
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(record);
        var encrypted = ProtectedData.Protect(json, OptionalEntropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(LicensePath, encrypted);
    }

    /// <summary>
    /// Outputs are zeroed first, so every false return, including one from a caught exception,
    /// hands back empty values.
    /// </summary>
    public static bool TryLoadLicense(out int userId, out long licenseId, out string last4)
    {
        userId = 0;
        licenseId = 0;
        last4 = string.Empty;

        try
        {
            if (!File.Exists(LicensePath)) return false;
            var encrypted = File.ReadAllBytes(LicensePath);
            var json = ProtectedData.Unprotect(encrypted, OptionalEntropy, DataProtectionScope.CurrentUser);
            var record = JsonSerializer.Deserialize<LocalLicenseRecord>(json);
            // A record without positive user and licence ids counts as no licence.
            if (record is null || record.UserId <= 0 || record.LicenseId <= 0) return false;
            // The comparison ignores case, so a hash that differs only in letter case still
            // matches.
            if (!string.Equals(record.DeviceHash, DeviceIdentityService.DeviceHash, StringComparison.OrdinalIgnoreCase))
                return false;
            userId = record.UserId;
            licenseId = record.LicenseId;
            last4 = record.LicenseLast4 ?? string.Empty;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Delete failures are swallowed, so callers reset their state even when the file remains.
    /// </summary>
    public static void ClearLicense()
    {
        try
        {
            if (File.Exists(LicensePath)) File.Delete(LicensePath);
        }
        catch
        {
            // ignore
        }
    }

    public static byte[] GetOrCreateIntegrityKey()
    {
        try
        {
            if (File.Exists(IntegrityKeyPath))
            {
                var encrypted = File.ReadAllBytes(IntegrityKeyPath);
                var key = ProtectedData.Unprotect(encrypted, OptionalEntropy, DataProtectionScope.CurrentUser);
                // A key of any other length is treated like a corrupt file and replaced below.
                if (key.Length == 32) return key;
            }
        }
        catch
        {
            // Bozuk anahtar dosyası olursa yeni bütünlük anahtarı üretilir.
        }

        // Reached when the file is missing, unreadable or the wrong length; overwriting it means
        // the earlier key is lost.
        var bytes = RandomNumberGenerator.GetBytes(32);
        var protectedKey = ProtectedData.Protect(bytes, OptionalEntropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(IntegrityKeyPath, protectedKey);
        return bytes;
    }
}
