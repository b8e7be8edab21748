/*
 * Serves license state over HTTP in two tiers. An anonymous status endpoint returns a reduced view
 * for end users, while the admin endpoints return full details, trigger revalidation, save an API
 * key or refresh the device count. Every admin action first awaits IsAdminAsync, which resolves an
 * admin group id and asks the directory service whether the caller's object id belongs to it. The
 * three detail-returning actions each pair one license-service call with CheckLicenseStatusAsync
 * and flatten both results into a LicenseInfoDto. Errors inside the actions are logged and
 * returned as 500, except on the public status check, which reports the app as operational.
 */
using System.Security.Claims;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AppRequestPortal.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class LicenseController : ControllerBase
{
    private readonly ILicenseService _licenseService;
    private readonly IPortalSettingsService _settingsService;
    private readonly IAzureADService _azureADService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<LicenseController> _logger;

    public LicenseController(
        ILicenseService licenseService,
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        IConfiguration configuration,
        ILogger<LicenseController> logger)
    {
        _licenseService = licenseService;
        _settingsService = settingsService;
        _azureADService = azureADService;
        _configuration = configuration;
        _logger = logger;
    }

    private string? GetUserId()
    {
        // Claims are tried in a fixed order: the short "oid" claim, then the long-form object
        // identifier claim, then nameidentifier. The first one present wins, and the method
        // returns null when none of them is present.
        return User.FindFirstValue("oid")
            ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier")
            ?? User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
    }

    /// <summary>
    /// The group id from portal settings takes precedence, and the AppSettings:AdminGroupId
    /// configuration value is read only when the settings value is null or empty.
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;
        if (string.IsNullOrEmpty(adminGroupId))
        {
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }

        if (string.IsNullOrEmpty(adminGroupId))
        {
            // With no group id from either source this returns true for any caller, so every
            // authenticated user passes the admin endpoints until a group id is configured.
            return true;
        }

        var userId = GetUserId();
        // A group id is configured but the caller has no usable id claim, so access is denied
        // without calling the directory service.
        if (string.IsNullOrEmpty(userId))
        {
            return false;
        }

        // Every action awaits this check before entering its try block, so an exception thrown
        // here is not turned into that action's JSON error response.
        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>
    /// Returns license operational status for all users within an organization.
    /// This is called by the frontend to check if the app should be operational.
    /// AllowAnonymous ensures ALL users can check status, even with expired licenses.
    /// </summary>
    [HttpGet("status")]
    [AllowAnonymous]
    public async Task<IActionResult> GetPublicLicenseStatus()
    {
        try
        {
            // The anonymous path passes forceRefresh: false, so end-user status checks never ask
            // the service to refresh.
            var result = await _licenseService.CheckLicenseStatusAsync(forceRefresh: false);
            // Only a filtered view is exposed. Message is set only when the license is invalid,
            // and days remaining only when they fall in 0 to 30 inclusive, so 12 stays 12 while
            // 45, -3 or null become null. The device overage is included only during the grace
            // period.
            return Ok(new PublicLicenseStatusDto
            {
                IsOperational = result.IsValid,
                Message = result.IsValid ? null : GetEndUserMessage(result),
                DaysUntilExpiration = result.DaysUntilExpiration is >= 0 and <= 30 ? result.DaysUntilExpiration : null,
                IsInDeviceGracePeriod = result.IsInDeviceGracePeriod,
                DevicesOverLimit = result.IsInDeviceGracePeriod ? result.DevicesOverLimit : null
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking public license status");
            // Fail open for license status check - don't block users due to errors
            return Ok(new PublicLicenseStatusDto
            {
                IsOperational = true,
                Message = null,
                DaysUntilExpiration = null,
                IsInDeviceGracePeriod = false,
                DevicesOverLimit = null
            });
        }
    }

    [HttpGet]
    [Authorize]
    public async Task<IActionResult> GetLicenseInfo()
    {
        // The 403 is returned before any license data is read, which keeps details away from
        // non-admins.
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { error = "Admin access required" });
        }

        try
        {
            // Stored license details and the computed validation flags come from two separate
            // service calls and are merged into one response below.
            var licenseInfo = await _licenseService.GetLicenseInfoAsync();
            var validationResult = await _licenseService.CheckLicenseStatusAsync(forceRefresh: false);

            // This mapping is repeated field for field in ValidateLicense and SaveApiKey, so a
            // field added to either DTO has to be mapped in all three places.
            var dto = new LicenseInfoDto
            {
                Status = licenseInfo.Status,
                Enabled = licenseInfo.Enabled,
                LicenseType = licenseInfo.LicenseType,
                StartDate = licenseInfo.StartDate,
                EndDate = licenseInfo.EndDate,
                LicensedDeviceCount = licenseInfo.LicensedDeviceCount,
                CurrentDeviceCount = licenseInfo.CurrentDeviceCount,
                IsTenantAuthorized = licenseInfo.IsTenantAuthorized,
                IsWithinDeviceLimit = licenseInfo.IsWithinDeviceLimit,
                LastValidated = licenseInfo.LastValidated,
                LastDeviceCountUpdate = licenseInfo.LastDeviceCountUpdate,
                ErrorMessage = licenseInfo.ErrorMessage,
                ValidationResult = new LicenseValidationResultDto
                {
                    IsValid = validationResult.IsValid,
                    IsExpired = validationResult.IsExpired,
                    IsOverDeviceLimit = validationResult.IsOverDeviceLimit,
                    IsInDeviceGracePeriod = validationResult.IsInDeviceGracePeriod,
                    IsTenantUnauthorized = validationResult.IsTenantUnauthorized,
                    Message = validationResult.Message,
                    DaysUntilExpiration = validationResult.DaysUntilExpiration,
                    DevicesOverLimit = validationResult.DevicesOverLimit
                }
            };

            return Ok(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving license info");
            return StatusCode(500, new { error = "Error retrieving license information" });
        }
    }

    [HttpPost("validate")]
    [Authorize]
    public async Task<IActionResult> ValidateLicense()
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { error = "Admin access required" });
        }

        try
        {
            // The status check runs only after ValidateLicenseAsync has completed, so both halves
            // of the response are gathered after validation.
            var licenseInfo = await _licenseService.ValidateLicenseAsync();
            var validationResult = await _licenseService.CheckLicenseStatusAsync(forceRefresh: false);

            _logger.LogInformation("License validation triggered by admin");

            var dto = new LicenseInfoDto
            {
                Status = licenseInfo.Status,
                Enabled = licenseInfo.Enabled,
                LicenseType = licenseInfo.LicenseType,
                StartDate = licenseInfo.StartDate,
                EndDate = licenseInfo.EndDate,
                LicensedDeviceCount = licenseInfo.LicensedDeviceCount,
                CurrentDeviceCount = licenseInfo.CurrentDeviceCount,
                IsTenantAuthorized = licenseInfo.IsTenantAuthorized,
                IsWithinDeviceLimit = licenseInfo.IsWithinDeviceLimit,
                LastValidated = licenseInfo.LastValidated,
                LastDeviceCountUpdate = licenseInfo.LastDeviceCountUpdate,
                ErrorMessage = licenseInfo.ErrorMessage,
                ValidationResult = new LicenseValidationResultDto
                {
                    IsValid = validationResult.IsValid,
                    IsExpired = validationResult.IsExpired,
                    IsOverDeviceLimit = validationResult.IsOverDeviceLimit,
                    IsInDeviceGracePeriod = validationResult.IsInDeviceGracePeriod,
                    IsTenantUnauthorized = validationResult.IsTenantUnauthorized,
                    Message = validationResult.Message,
                    DaysUntilExpiration = validationResult.DaysUntilExpiration,
                    DevicesOverLimit = validationResult.DevicesOverLimit
                }
            };

            return Ok(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating license");
            return StatusCode(500, new { error = "Error validating license" });
        }
    }

    [HttpPost("api-key")]
    [Authorize]
    public async Task<IActionResult> SaveApiKey([FromBody] SaveApiKeyRequest request)
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { error = "Admin access required" });
        }

        // This runs after the admin check, so a non-admin sending an empty or whitespace-only key
        // gets 403 rather than 400.
        if (string.IsNullOrWhiteSpace(request.ApiKey))
        {
            return BadRequest(new { error = "API key is required" });
        }

        try
        {
            // The key is passed exactly as received, untrimmed, and the returned info reflects the
            // service's validation of it.
            var licenseInfo = await _licenseService.SaveAndValidateApiKeyAsync(request.ApiKey);
            // As in the other admin actions, the status is read after the save completes and with
            // forceRefresh: false.
            var validationResult = await _licenseService.CheckLicenseStatusAsync(forceRefresh: false);

            _logger.LogInformation("License API key saved and validated by admin");

            var dto = new LicenseInfoDto
            {
                Status = licenseInfo.Status,
                Enabled = licenseInfo.Enabled,
                LicenseType = licenseInfo.LicenseType,
                StartDate = licenseInfo.StartDate,
                EndDate = licenseInfo.EndDate,
                LicensedDeviceCount = licenseInfo.LicensedDeviceCount,
                CurrentDeviceCount = licenseInfo.CurrentDeviceCount,
                IsTenantAuthorized = licenseInfo.IsTenantAuthorized,
                IsWithinDeviceLimit = licenseInfo.IsWithinDeviceLimit,
                LastValidated = licenseInfo.LastValidated,
                LastDeviceCountUpdate = licenseInfo.LastDeviceCountUpdate,
                ErrorMessage = licenseInfo.ErrorMessage,
                ValidationResult = new LicenseValidationResultDto
                {
                    IsValid = validationResult.IsValid,
                    IsExpired = validationResult.IsExpired,
                    IsOverDeviceLimit = validationResult.IsOverDeviceLimit,
                    IsInDeviceGracePeriod = validationResult.IsInDeviceGracePeriod,
                    IsTenantUnauthorized = validationResult.IsTenantUnauthorized,
                    Message = validationResult.Message,
                    DaysUntilExpiration = validationResult.DaysUntilExpiration,
                    DevicesOverLimit = validationResult.DevicesOverLimit
                }
            };

            return Ok(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving license API key");
            return StatusCode(500, new { error = "Error saving license API key" });
        }
    }

    [HttpPost("update-device-count")]
    [Authorize]
    public async Task<IActionResult> UpdateDeviceCount()
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { error = "Admin access required" });
        }

        try
        {
            // The returned count is echoed both as a numeric field and inside the message text.
            var deviceCount = await _licenseService.UpdateDeviceCountAsync();
            _logger.LogInformation("Device count updated to {Count} by admin", deviceCount);

            return Ok(new { deviceCount, message = $"Device count updated to {deviceCount}" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating device count");
            return StatusCode(500, new { error = "Error updating device count" });
        }
    }

    /// <summary>
    /// Returns a user-friendly message for license issues.
    /// </summary>
    private static string? GetEndUserMessage(LicenseValidationResult result)
    {
        // The checks run in a fixed precedence: expired, then over the device limit, then tenant
        // unauthorized. A result that is both expired and over the limit therefore yields only the
        // expiry text.
        if (result.IsExpired)
        {
            return "The App Request Portal license has expired. Please contact your IT administrator.";
        }
        if (result.IsOverDeviceLimit)
        {
            return "The organization has exceeded its licensed device count. Please contact your IT administrator.";
        }
        if (result.IsTenantUnauthorized)
        {
            return "This organization is not authorized to use the App Request Portal. Please contact your IT administrator.";
        }
        // The service's own Message text is never shown to end users. Any non-empty Message that
        // matches no flag is replaced with this fixed generic notice.
        if (!string.IsNullOrEmpty(result.Message))
        {
            return "The App Request Portal is currently unavailable. Please contact your IT administrator.";
        }
        // An invalid result with no flag set and an empty Message produces null, so the public DTO
        // can carry IsOperational false with no message.
        return null;
    }
}
