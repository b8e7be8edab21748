namespace AppRequestPortal.Core.Models;

/// <summary>
/// What a new packaging job is made from: a winget package or an uploaded MSI.
/// </summary>
public class CreatePackagingJobRequest
{
    public string? JobId { get; set; }
    public string WingetPackageId { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string? Description { get; set; }
    public string? IconUrl { get; set; }
    public string? Architecture { get; set; }
    public string? Locale { get; set; }
    public string? AppsAndFeaturesEntriesJson { get; set; }
    public bool UsePsadt { get; set; }
    public string? UploadedMsiBlobUrl { get; set; }
}
