namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// What Detection.xml in a .intunewin package says of its encrypted inner content, as Intune's
/// content upload and commit need it.
/// </summary>
public class IntunewinMetadata
{
    public string FileName { get; set; } = string.Empty;
    public string SetupFile { get; set; } = string.Empty;
    public long EncryptedSize { get; set; }
    public long UnencryptedSize { get; set; }
    public string EncryptionKey { get; set; } = string.Empty;
    public string MacKey { get; set; } = string.Empty;
    public string InitializationVector { get; set; } = string.Empty;
    public string Mac { get; set; } = string.Empty;
    public string ProfileIdentifier { get; set; } = string.Empty;
    public string FileDigest { get; set; } = string.Empty;
    public string FileDigestAlgorithm { get; set; } = string.Empty;
}

/// <summary>
/// The packaging job as the packaging agent reads it off the queue.
/// </summary>
public class PackagingJobQueueMessage
{
    public string JobId { get; set; } = string.Empty;
    public string WingetPackageId { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string? Description { get; set; }
    public string? Architecture { get; set; }
    public string? UploadedMsiBlobUrl { get; set; }
}
