/*
 * Holds the process-wide licence and integrity state that gates customer creation and data writes.
 * Initialize loads a stored licence, while ApplyRemoteAccount and ClearLocalActivation change it
 * from account data and then call CustomerIntegrityService, which reports back through
 * SetIntegrityState. CanAddCustomer and EnsureWriteAllowed read that shared state, and a valid
 * licence always overrides a compromised integrity flag.
 */
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

public static class LicenseService
{
    public const int FreeCustomerLimit = 5;

    public static bool IsLicensed { get; private set; }
    public static int LicensedUserId { get; private set; }
    public static long LicenseId { get; private set; }
    public static string LicenseLast4 { get; private set; } = string.Empty;
    public static bool IntegrityCompromised { get; private set; }
    public static int DetectedCustomerCount { get; private set; }
    public static int IntegrityProblemCount { get; private set; }

    public static void Initialize()
    {
        // Any load failure, including a licence stored for another device, leaves the app
        // unlicensed with every field reset.
        if (LocalSecurityService.TryLoadLicense(out var userId, out var licenseId, out var last4))
        {
            IsLicensed = true;
            LicensedUserId = userId;
            LicenseId = licenseId;
            LicenseLast4 = last4;
        }
        else
        {
            IsLicensed = false;
            LicensedUserId = 0;
            LicenseId = 0;
            LicenseLast4 = string.Empty;
        }
    }

    public static void ApplyRemoteAccount(RemoteAccount account)
    {
        if (account.IsLicensed)
        {
            // The licence is written to disk before the in-memory state flips, and existing
            // customers are adopted only after the new state is set.
            LocalSecurityService.SaveLicense(account.UserId, account.LicenseId, account.LicenseLast4);
            IsLicensed = true;
            LicensedUserId = account.UserId;
            LicenseId = account.LicenseId;
            LicenseLast4 = account.LicenseLast4;
            CustomerIntegrityService.AdoptAllAfterLicenseActivation();
            return;
        }

        // An unlicensed account revokes the local licence only when it belongs to the licensed
        // user; another user's account leaves the licence intact.
        if (IsLicensed && LicensedUserId == account.UserId)
        {
            LocalSecurityService.ClearLicense();
            IsLicensed = false;
            LicensedUserId = 0;
            LicenseId = 0;
            LicenseLast4 = string.Empty;
            CustomerIntegrityService.RefreshState();
        }
    }

    public static void ClearLocalActivation()
    {
        LocalSecurityService.ClearLicense();
        IsLicensed = false;
        LicensedUserId = 0;
        LicenseId = 0;
        LicenseLast4 = string.Empty;
        CustomerIntegrityService.RefreshState();
    }

    public static void SetIntegrityState(bool compromised, int customerCount, int problemCount)
    {
        IntegrityCompromised = compromised;
        DetectedCustomerCount = customerCount;
        IntegrityProblemCount = problemCount;
    }

    public static bool CanAddCustomer(int currentCount)
    {
        if (IsLicensed) return true;
        if (IntegrityCompromised) return false;
        // Example: with 4 customers an unlicensed install may add one more, but at 5 it may not.
        return currentCount < FreeCustomerLimit;
    }

    public static void EnsureWriteAllowed()
    {
        if (!IsLicensed && IntegrityCompromised)
            throw new InvalidOperationException("Yerel veritabanında lisans sınırını veya kayıt bütünlüğünü etkileyen harici değişiklik tespit edildi. Güvenli kullanım için PelneVel hesabınızla geçerli Desktop lisansını etkinleştirin.");
    }
}
