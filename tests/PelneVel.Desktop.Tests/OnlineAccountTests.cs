/*
 * Messages, the online account, the licence and the update info through DesktopApiService and the
 * program's services, against the online-account stand-in on a loopback port.
 */
using PelneVel.Desktop.Models;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

/// <summary>
/// xUnit shares one DesktopApiStubFixture among all tests of this class, so anything these tests
/// put in its updates folder is seen by the others.
/// </summary>
public sealed class OnlineAccountTests(DesktopApiStubFixture server) : LedgerTest, IClassFixture<DesktopApiStubFixture>
{
    /// <summary>
    /// A new DesktopApiService for each test, so no test starts already logged in.
    /// </summary>
    private readonly DesktopApiService _api = new() { BaseUrl = server.BaseUrl };

    [Fact]
    public async Task LoginRefreshAndLogout()
    {
        // A refused login throws with the server's message and leaves the service disconnected.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LoginAsync("demo@pelnevel.test", "yanlış"));
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", refused.Message);
        Assert.False(_api.IsConnected);

        var account = await _api.LoginAsync("demo@pelnevel.test", "demo1234");
        Assert.True(_api.IsConnected);
        Assert.Equal(("Demo İşletme", "demo@pelnevel.test", false), (account.Name, account.Email, account.HasDesktopLicense));
        // RefreshAsync reloads the logged-in account and returns the same user.
        Assert.Equal(account.UserId, (await _api.RefreshAsync()).UserId);

        await _api.LogoutAsync();
        Assert.False(_api.IsConnected);
        // Once logged out, refreshing the account is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.RefreshAsync());
    }

    [Fact]
    public async Task SmsAndEmailAreSentSpendCreditAndAreLogged()
    {
        var id = AddCustomer("Ali Veli");
        var before = await _api.LoginAsync("demo@pelnevel.test", "demo1234");
        var messaging = new MessagingService();

        var sms = await _api.SendMessageAsync("SMS", "05551112233", "", "Açık bakiyeniz var.", "Ali Veli");
        // Local log rows come from these AddRemoteResult calls; the log check below expects
        // exactly two of them.
        messaging.AddRemoteResult(id, "SMS", "05551112233", "", "Açık bakiyeniz var.", true);
        var debts = new[] { new DebtReminderItem { DebtDate = DateTime.Today, Description = "Kumaş", Amount = 100m, PaidAmount = 40m } };
        // The e-mail call also carries the reminder debt lines and the business name.
        var email = await _api.SendMessageAsync("E-posta", "ali@test", "Hatırlatma", "Bakiye", "Ali Veli", debts, "Yılmaz Ticaret");
        messaging.AddRemoteResult(id, "E-posta", "ali@test", "Hatırlatma", "Bakiye", true);

        Assert.Equal(("SMS gönderildi.", before.SmsCredit - 1), (sms.Message, sms.Account.SmsCredit));
        // The SMS spent one SMS credit and the e-mail spent one e-mail credit, leaving SMS credit
        // unchanged by the e-mail.
        Assert.Equal((before.SmsCredit - 1, before.EmailCredit - 1), (email.Account.SmsCredit, email.Account.EmailCredit));
        // The service's Account is refreshed from the latest send.
        Assert.Equal(before.EmailCredit - 1, _api.Account!.EmailCredit);
        Assert.Equal(["Gönderildi", "Gönderildi"], messaging.GetLogs().Select(x => x.Status));
        await _api.LogoutAsync();
        // Sending after logout is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.SendMessageAsync("SMS", "0555", "", "x"));
    }

    [Fact]
    public async Task LicenceActivationIsRefusedAndTheProgramStaysUnlicensed()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.ActivateLicenseAsync());
        var account = await _api.LoginAsync("demo@pelnevel.test", "demo1234");

        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.ActivateLicenseAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.DeactivateLicenseAsync());
        // The account reports no desktop licence, so applying it leaves the program in free mode.
        LicenseService.ApplyRemoteAccount(account);

        Assert.False(LicenseService.IsLicensed);
        // Free mode takes five customers; the sixth is refused.
        for (var i = 1; i <= 5; i++) AddCustomer("Müşteri " + i);
        Assert.Throws<InvalidOperationException>(() => AddCustomer("Müşteri 6"));
    }

    [Fact]
    public async Task UpdateInfoReportsTheInstallerOnOffer()
    {
        // With the updates folder empty, no version is offered.
        Assert.Equal("", (await _api.GetUpdateInfoAsync()).Version);
        var installer = Path.Combine(server.UpdatesDirectory, "PelneVel_Setup_1.13.0.msi");
        await File.WriteAllBytesAsync(installer, new byte[2048]);
        try
        {
            var info = await _api.GetUpdateInfoAsync();

            // Version and file type are taken from the installer's file name, and the size is its
            // length in bytes.
            Assert.Equal(("1.13.0", 2048L, "msi"), (info.Version, info.SizeBytes, info.FileType));
            // 64 is the length of a SHA-256 hash written as hex (32 bytes, two characters each).
            Assert.Equal(64, info.Sha256.Length);
            Assert.EndsWith("/updates/PelneVel_Setup_1.13.0.msi", info.DownloadUrl);
            Assert.True(UpdateService.IsNewer(info.Version, "1.12.0"));
        }
        finally
        {
            File.Delete(installer);
        }
    }
}
