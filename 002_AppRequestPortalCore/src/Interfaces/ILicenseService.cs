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
    /// Pass forceApiValidation to validate remotely instead of using stored status.
    /// </summary>
    Task<LicenseValidationResult> CheckLicenseStatusAsync(bool forceApiValidation = false);
    Task<LicenseInfo> SaveAndValidateApiKeyAsync(string apiKey);
}
