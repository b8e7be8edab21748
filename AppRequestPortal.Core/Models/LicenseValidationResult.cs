namespace AppRequestPortal.Core.Models;

/// <summary>
/// Whether the portal is licensed to operate, and why not.
/// </summary>
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public bool IsExpired { get; set; }
    public bool IsOverDeviceLimit { get; set; }
    public bool IsInDeviceGracePeriod { get; set; }
    public bool IsTenantUnauthorized { get; set; }
    public string? Message { get; set; }
    public int? DaysUntilExpiration { get; set; }
    public int? DevicesOverLimit { get; set; }
}
