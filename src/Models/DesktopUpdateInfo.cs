/*
 * What the online account reports about the newest desktop release.
 */
namespace PelneVel.Desktop.Models;

public sealed class DesktopUpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string ReleaseNotes { get; set; } = string.Empty;
    public string CurrentFeatures { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
}
