namespace AppRequestPortal.API.DTOs;

/// <summary>
/// DTO for packaging job information
/// </summary>
public record PackagingJobDto
{
    public int Id { get; init; }
    /// <summary>
    /// Non-null strings default to empty, so omitted values arrive as "" rather than null.
    /// </summary>
    public string JobId { get; init; } = string.Empty;
    public string WingetPackageId { get; init; } = string.Empty;
    public string PackageName { get; init; } = string.Empty;
    public string? PackageVersion { get; init; }
    public string? Publisher { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Icon data as Base64-encoded string (e.g., "data:image/png;base64,iVBOR...")
    /// </summary>
    public string? IconBase64 { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? StatusMessage { get; init; }
    public string? IntuneAppId { get; init; }
    public string? ErrorMessage { get; init; }
    public string CreatedBy { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    /// <summary>
    /// Nullable here, unlike the completion request, so a job can report no size at all, which is
    /// distinct from a size of 0.
    /// </summary>
    public long? PackageSize { get; init; }
}

/// <summary>
/// Request to create a packaging job
/// </summary>
public record CreatePackagingJobRequestDto
{
    public string WingetPackageId { get; init; } = string.Empty;
    public string PackageName { get; init; } = string.Empty;
    public string? PackageVersion { get; init; }
    public string? Publisher { get; init; }
    public string? Description { get; init; }
    public string? IconUrl { get; init; }
    public string? Architecture { get; init; }
    public string? Locale { get; init; }
    /// <summary>
    /// Defaults to true, so a request that omits this field gets it enabled. Only an explicit false
    /// turns it off.
    /// </summary>
    public bool UsePsadt { get; init; } = true;
}

/// <summary>
/// Request to update packaging job status
/// </summary>
public record UpdatePackagingJobStatusRequestDto
{
    public string Status { get; init; } = string.Empty;
    public string? StatusMessage { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Request to mark packaging job as complete
/// </summary>
public record CompletePackagingRequestDto
{
    public string BlobUrl { get; init; } = string.Empty;
    /// <summary>
    /// Non-nullable, so a request that omits the size deserializes with 0 instead of being
    /// rejected.
    /// </summary>
    public long PackageSize { get; init; }
}

/// <summary>
/// Response from creating a packaging job
/// </summary>
public record CreatePackagingJobResponseDto
{
    public bool Success { get; init; }
    /// <summary>
    /// Nullable, so callers must handle a response that carries no job id.
    /// </summary>
    public string? JobId { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Request to cancel a running packaging job and clean up its resources
/// </summary>
public record CancelAndCleanupRequestDto
{
    public string? Reason { get; init; }
}
