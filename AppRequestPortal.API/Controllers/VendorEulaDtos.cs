namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Whether the vendor EULA's current version has been accepted for the tenant, and by whom.
/// </summary>
public record VendorEulaStatusDto
{
    public bool IsAccepted { get; init; }
    public bool RequiresAcceptance { get; init; }
    public string? CurrentVersion { get; init; }
    public string? AcceptedVersion { get; init; }
    public string? AcceptedByEmail { get; init; }
    public string? AcceptedByDisplayName { get; init; }
    public DateTime? AcceptedDate { get; init; }
}

/// <summary>
/// The vendor EULA as shown for acceptance.
/// </summary>
public record VendorEulaContentDto
{
    public string Version { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public DateTime LastUpdated { get; init; }
    public string Content { get; init; } = string.Empty;
}
