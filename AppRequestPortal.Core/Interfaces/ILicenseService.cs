using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Licensing checks tied to the number of managed devices.
/// </summary>
public interface ILicenseService
{
    Task<LicenseInfo> GetLicenseInfoAsync();
    Task<LicenseInfo> ValidateLicenseAsync();
    Task<int> UpdateDeviceCountAsync();
    /// <summary>
    /// Pass forceRefresh to validate remotely instead of using stored status; with
    /// useSystemFallback a licence never validated yet is validated remotely first.
    /// </summary>
    Task<LicenseValidationResult> CheckLicenseStatusAsync(bool forceRefresh = false, bool useSystemFallback = false);
    Task<LicenseInfo> SaveAndValidateApiKeyAsync(string apiKey);
}
