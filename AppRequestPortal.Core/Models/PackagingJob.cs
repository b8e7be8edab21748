namespace AppRequestPortal.Core.Models;

/// <summary>
/// A request to package an installer as a Win32 app, taken off the queue by the packaging agent
/// and tracked through to the Intune app it creates.
/// </summary>
public class PackagingJob
{
    public int Id { get; set; }
    public string JobId { get; set; } = Guid.NewGuid().ToString();
    public string JobType { get; set; } = "New";
    public string? ParentAppId { get; set; }
    public string WingetPackageId { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string? Description { get; set; }
    public string? IconBase64 { get; set; }
    public string? Architecture { get; set; }
    public string? Locale { get; set; }
    public string? InstallCommand { get; set; }
    public string? UninstallCommand { get; set; }
    public string? SilentInstallSwitch { get; set; }
    public string? AppsAndFeaturesEntriesJson { get; set; }
    public bool UsePsadt { get; set; }
    public string? UploadedMsiBlobUrl { get; set; }
    public PackagingJobStatus Status { get; set; }
    public string? StatusMessage { get; set; }
    public string? ErrorMessage { get; set; }
    public string? IntunewinBlobUrl { get; set; }
    public long? PackageSize { get; set; }
    public string? IntuneAppId { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
}
