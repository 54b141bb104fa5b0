/*
 * Updates through UpdateService: which versions count as newer, and the download check with the
 * pre-update backup and the pointer that App reads. The installer itself is not started here.
 */
using System.Security.Cryptography;
using PelneVel.Desktop.Models;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

public sealed class UpdateTests(DesktopApiStubFixture server) : LedgerTest, IClassFixture<DesktopApiStubFixture>
{
    /// <summary>
    /// Path of the file that, after a good download, holds the path of the pre-update backup.
    /// </summary>
    private string Pointer => Path.Combine(AppPaths.DataDirectory, "pending_update_restore.txt");

    [Theory]
    [InlineData("1.12.1", "1.12.0", true)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("v1.13", "1.12.0", true)]
    [InlineData("1.12.0", "1.12.0", false)]
    [InlineData("1.12", "1.12.0", false)]
    [InlineData("1.9.9", "1.10.0", false)]
    [InlineData("yeni", "1.12.0", false)]
    [InlineData("", "1.12.0", false)]
    public void NewerOnlyForAGreaterVersion(string candidate, string current, bool newer)
        => Assert.Equal(newer, UpdateService.IsNewer(candidate, current));

    [Fact]
    public async Task DownloadThatFailsItsCheckIsRefusedAndLeavesNoPointer()
    {
        var info = await Offer(new byte[] { 1, 2, 3 }, "1.13.0");
        // The reported hash is replaced with the hash of other bytes, so the downloaded file fails
        // the hash check.
        info.Sha256 = Convert.ToHexString(SHA256.HashData(new byte[] { 9 }));

        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.PrepareAsync(info));

        Assert.False(File.Exists(Pointer));
        // A refused download leaves neither a pointer file nor an installer in the temporary
        // folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "PelneVel_Setup_1.13.0.msi")));
        info.Sha256 = "";
        // With no hash to check, a size of 4 against the 3 bytes actually downloaded is still
        // refused.
        info.SizeBytes = 4;
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.PrepareAsync(info));
        Assert.False(File.Exists(Pointer));
    }

    [Fact]
    public async Task GoodDownloadLeavesTheInstallerABackupAndThePointer()
    {
        AddCustomer("Ali Veli");
        // Random bytes make the hash match only for the exact file served.
        var content = RandomNumberGenerator.GetBytes(4096);
        var info = await Offer(content, "1.13.1");
        // Upper-case hex still matches, so the hash is compared without regard to case.
        info.Sha256 = info.Sha256.ToUpperInvariant();

        var installer = await UpdateService.PrepareAsync(info);
        try
        {
            Assert.Equal(content, File.ReadAllBytes(installer));
            // The pointer holds the path of a backup made inside the data folder, and that backup
            // exists.
            var backup = File.ReadAllText(Pointer);
            Assert.StartsWith(AppPaths.DataDirectory, backup);
            Assert.True(File.Exists(backup));
        }
        finally
        {
            File.Delete(installer);
        }
    }

    /// <summary>
    /// Puts an installer in the stand-in's updates folder and reads back what it reports.
    /// </summary>
    private async Task<DesktopUpdateInfo> Offer(byte[] content, string version)
    {
        foreach (var old in Directory.GetFiles(server.UpdatesDirectory)) File.Delete(old);
        await File.WriteAllBytesAsync(Path.Combine(server.UpdatesDirectory, $"PelneVel_Setup_{version}.msi"), content);
        // Update info is read without logging in.
        return await new DesktopApiService { BaseUrl = server.BaseUrl }.GetUpdateInfoAsync();
    }
}
