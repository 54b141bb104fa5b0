/*
 * The online account as DesktopApiService parses it: the user, the message credits and the
 * desktop licence state.
 */
namespace PelneVel.Desktop.Models;

public sealed class RemoteAccount
{
    public int UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int SmsCredit { get; set; }
    public int EmailCredit { get; set; }
    public bool HasDesktopLicense { get; set; }
    public bool IsLicensed { get; set; }
    public long LicenseId { get; set; }
    public string LicenseLast4 { get; set; } = string.Empty;
    public string LicenseDeviceName { get; set; } = string.Empty;
    public bool LicenseNeedsActivation { get; set; }
    public bool SelfTransferEnabled { get; set; }
    public bool IsPremium { get; set; }
    public string PremiumUntil { get; set; } = string.Empty;
}
