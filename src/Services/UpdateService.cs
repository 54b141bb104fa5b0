/*
 * Compares release versions and runs the install steps of an update: it downloads the installer,
 * checks its size and SHA-256 against what the online account reported, backs up the database and
 * names that backup in pending_update_restore.txt, which App reads when the updated program can't
 * open the database, and finally starts the installer.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// True only when the candidate's dotted numeric version is greater: 1.12.1 after 1.12.0 and
    /// 1.10.0 after 1.9.9. A leading "v" is ignored, and text that is not a version gives false.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        return Version.TryParse(candidate?.Trim().TrimStart('v', 'V'), out var next)
            && Version.TryParse(current?.Trim().TrimStart('v', 'V'), out var installed)
            && Normalize(next) > Normalize(installed);
    }

    /// <summary>
    /// Downloads and checks the installer, then writes the pre-update backup and the pointer to
    /// it. Returns the installer's path. A refused download is deleted and leaves no pointer.
    /// </summary>
    public static async Task<string> PrepareAsync(DesktopUpdateInfo info)
    {
        var extension = string.Equals(info.FileType, "msi", StringComparison.OrdinalIgnoreCase) ? ".msi" : ".exe";
        var file = Path.Combine(Path.GetTempPath(), $"PelneVel_Setup_{info.Version}{extension}");
        using (var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var output = File.Create(file);
            await response.Content.CopyToAsync(output);
        }

        var size = new FileInfo(file).Length;
        string hash;
        await using (var input = File.OpenRead(file)) hash = Convert.ToHexString(await SHA256.HashDataAsync(input));
        if ((info.SizeBytes > 0 && info.SizeBytes != size) || (!string.IsNullOrWhiteSpace(info.Sha256) && !string.Equals(hash, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            File.Delete(file);
            throw new InvalidOperationException("İndirilen güncelleme dosyası doğrulanamadı. Lütfen daha sonra tekrar deneyin.");
        }

        var backup = Path.Combine(AppPaths.DataDirectory, $"guncelleme_oncesi_{DateTime.Now:yyyyMMdd_HHmmss}.ytbackup");
        new BackupService().CreateBackup(backup);
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "pending_update_restore.txt"), backup);
        return file;
    }

    /// <summary>
    /// An "msi" package goes through msiexec; any other file is started itself.
    /// </summary>
    public static void StartInstaller(DesktopUpdateInfo info, string file)
    {
        var start = string.Equals(info.FileType, "msi", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("msiexec", $"/i \"{file}\"") { UseShellExecute = true }
            : new ProcessStartInfo(file) { UseShellExecute = true };
        Process.Start(start);
    }

    /// <summary>
    /// Treats missing parts as zero, so 1.12 and 1.12.0 compare equal.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
