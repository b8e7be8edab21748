namespace AppRequestPortal.Core.Models;

/// <summary>
/// Snapshot of an app at one version, kept for auditing and rollback.
/// </summary>
public class AppVersionHistory
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AppId { get; set; } = string.Empty;
    /// <summary>
    /// Version string as recorded; it is not parsed or compared here.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so a history row can be loaded without the app.
    /// </summary>
    public App? App { get; set; }
    /// <summary>
    /// Set in UTC when the row is created, so entries for an app can be ordered by it.
    /// </summary>
    public DateTime RecordedAt { get; set; } = DateTime.UtcNow;
    public string? UpdatedByUserId { get; set; }
    public string? UpdatedByUserName { get; set; }

    /// <summary>Winget package id at this version</summary>
    public string? WingetPackageId { get; set; }

    /// <summary>Installer URL at this version</summary>
    public string? InstallerUrl { get; set; }

    /// <summary>SHA256 hash of the installer at this version</summary>
    public string? InstallerHash { get; set; }

    /// <summary>Intune app ID at the time of version record</summary>
    public string? IntuneAppId { get; set; }

    /// <summary>True if this version can still be rolled back to</summary>
    public bool IsRollbackAvailable { get; set; } = true;

    /// <summary>Optional user-supplied release notes for auditing</summary>
    public string? ReleaseNotes { get; set; }

    /// <summary>Installer size in bytes, if known</summary>
    public long? InstallerSizeBytes { get; set; }

    /// <summary>Deployment state for this version in our portal</summary>
    public VersionStatus Status { get; set; }
}
