namespace AppRequestPortal.Core.Models;

/// <summary>
/// The tenant's acceptance of the vendor EULA, one row (Id 1).
/// </summary>
public class VendorLicenseAcceptance
{
    public int Id { get; set; } = 1;
    public string AcceptedVersion { get; set; } = string.Empty;
    public string? AcceptedByUserId { get; set; }
    public string? AcceptedByEmail { get; set; }
    public string? AcceptedByDisplayName { get; set; }
    public DateTime AcceptedDate { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? TenantId { get; set; }
}
