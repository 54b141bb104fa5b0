/*
 * Settings through AppSettingsService: the program password, flags and numbers with their defaults,
 * business settings, and the remembered online login.
 */
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

public sealed class SettingsTests : LedgerTest
{
    [Fact]
    public void ProgramPasswordUnlocksOnlyWithTheStoredPassword()
    {
        Assert.False(AppSettingsService.HasAppPassword);
        // With no password set, not even an empty password verifies.
        Assert.False(AppSettingsService.VerifyAppPassword(""));

        AppSettingsService.SetAppPassword("Gizli-123");

        Assert.True(AppSettingsService.HasAppPassword);
        Assert.True(AppSettingsService.VerifyAppPassword("Gizli-123"));
        // The check is case-sensitive.
        Assert.False(AppSettingsService.VerifyAppPassword("gizli-123"));
        Assert.False(AppSettingsService.VerifyAppPassword(""));
        // The stored setting does not hold the password as plain text.
        Assert.DoesNotContain("Gizli-123", AppSettingsService.Get("app_password_hash", ""));
    }

    [Fact]
    public void SecuritySettingsTurnThePasswordOffAndReadFlagsWithDefaults()
    {
        AppSettingsService.SetAppPassword("Gizli-123");
        // Setting an empty password turns protection off, and the old password no longer verifies.
        AppSettingsService.SetAppPassword("");
        Assert.False(AppSettingsService.HasAppPassword);
        Assert.False(AppSettingsService.VerifyAppPassword("Gizli-123"));

        // A missing flag returns the given default.
        Assert.True(AppSettingsService.GetBool("due_reminder_sms", true));
        AppSettingsService.SetBool("due_reminder_sms", false);
        Assert.False(AppSettingsService.GetBool("due_reminder_sms", true));
        AppSettingsService.Set("due_reminder_email", "evet");
        // "evet" with a default of true reads as true.
        Assert.True(AppSettingsService.GetBool("due_reminder_email", true));

        Assert.Equal(30, AppSettingsService.GetInt("after_payment_days", 30));
        AppSettingsService.Set("after_payment_days", "45");
        Assert.Equal(45, AppSettingsService.GetInt("after_payment_days", 30));
        AppSettingsService.Set("after_payment_days", "kırk");
        // Text that is not a number falls back to the given default.
        Assert.Equal(30, AppSettingsService.GetInt("after_payment_days", 30));
    }

    [Fact]
    public void BusinessSettingsReadBackThroughANewConnection()
    {
        AppSettingsService.Set("company_name", "Eski Ad");
        // Setting a key again replaces its earlier value.
        AppSettingsService.Set("company_name", "Yılmaz Ticaret");
        AppSettingsService.Set("owner_email", "info@yilmaz.test");
        // Clearing the pools makes the reads below go through a new connection, so the values must
        // have reached the database file.
        SqliteConnection.ClearAllPools();

        Assert.Equal("Yılmaz Ticaret", AppSettingsService.Get("company_name", "İşletme"));
        Assert.Equal("info@yilmaz.test", AppSettingsService.Get("owner_email", ""));
        // A key that was never set returns the given default.
        Assert.Equal("", AppSettingsService.Get("owner_address", ""));
    }

    [Fact]
    public void RememberedLoginIsKeptEncryptedAndCleared()
    {
        Assert.Null(AppSettingsService.LoadRememberedLogin());

        AppSettingsService.SaveRememberedLogin("demo@pelnevel.test", "demo1234");

        Assert.Equal(("demo@pelnevel.test", "demo1234"), AppSettingsService.LoadRememberedLogin());
        // The stored password does not hold the plain text.
        Assert.DoesNotContain("demo1234", AppSettingsService.Get("remembered_password", ""));

        // A stored password that no longer decrypts counts as nothing remembered.
        AppSettingsService.Set("remembered_password", Convert.ToBase64String(new byte[40]));
        // A stored value that does not decrypt gives null rather than an exception.
        Assert.Null(AppSettingsService.LoadRememberedLogin());

        AppSettingsService.SaveRememberedLogin("demo@pelnevel.test", "demo1234");
        AppSettingsService.ClearRememberedLogin();
        // Clearing removes the remembered login completely.
        Assert.Null(AppSettingsService.LoadRememberedLogin());
    }
}
