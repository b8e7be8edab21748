/*
 * Exposes HTTP endpoints under api/winget for searching and browsing Winget packages, reporting
 * and triggering the package cache sync, publishing packages to Intune, and managing updates for
 * tracked apps. Every action requires an authenticated caller, and the write and update-management
 * actions also pass through IsAdminAsync, which resolves an admin group from portal settings or
 * configuration and asks the directory service whether the caller's object ID belongs to it. Each
 * action delegates the real work to an injected service and mostly just validates input, clamps
 * paging and maps outcomes to status codes. Most actions catch every exception, log it, and return
 * a 500 with a short message instead of the exception detail.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Infrastructure.Services;
using Microsoft.Extensions.Configuration;

namespace AppRequestPortal.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class WingetController : ControllerBase
{
    private readonly IWingetService _wingetService;
    private readonly IWingetUpdateService _updateService;
    /// <summary>
    /// Concrete cache services: _cacheService supplies the sync statistics read by cache/status,
    /// while _streamingService runs manual syncs, so reading status and triggering a sync go
    /// through different objects.
    /// </summary>
    private readonly WingetCacheService _cacheService;
    private readonly WingetCacheStreamingService _streamingService;
    private readonly IAzureADService _azureADService;
    private readonly IPortalSettingsService _settingsService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<WingetController> _logger;

    public WingetController(
        IWingetService wingetService,
        IWingetUpdateService updateService,
        WingetCacheService cacheService,
        WingetCacheStreamingService streamingService,
        IAzureADService azureADService,
        IPortalSettingsService settingsService,
        IConfiguration configuration,
        ILogger<WingetController> logger)
    {
        _wingetService = wingetService;
        _updateService = updateService;
        _cacheService = cacheService;
        _streamingService = streamingService;
        _azureADService = azureADService;
        _settingsService = settingsService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Reads the caller's object ID, trying the short oid claim first, then the long-form
    /// objectidentifier claim URI, then the nameidentifier claim; returns null when none is
    /// present, which IsAdminAsync treats as not an admin.
    /// </summary>
    private string? GetUserId() => User.FindFirstValue("oid") ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ?? User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

    /// <summary>
    /// Checks if the current user is an admin via group membership.
    /// Returns false if no admin group is configured.
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        // Check portal settings first (DB), then fall back to config
        var settings = await _settingsService.GetSettingsAsync();
        // A non-empty AdminGroupId from portal settings wins; the AppSettings:AdminGroupId
        // configuration value is consulted only when the stored one is null or empty. For example,
        // with settings empty and the config key set to a group ID, that config group is used.
        var adminGroupId = settings.AdminGroupId;
        if (string.IsNullOrEmpty(adminGroupId))
            adminGroupId = _configuration["AppSettings:AdminGroupId"];

        // If no admin group configured, nobody is an admin
        if (string.IsNullOrEmpty(adminGroupId))
            return false;

        var userId = GetUserId();
        if (string.IsNullOrEmpty(userId))
            return false;

        // The final decision rests on membership in the resolved group; any exception from the
        // settings or directory call propagates to the calling action, where most endpoints turn
        // it into a 500.
        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>
    /// Search Winget packages by name or ID
    /// </summary>
    [HttpGet("search")]
    public async Task<ActionResult<WingetSearchResult>> Search(
        [FromQuery] string query,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 30,
        [FromQuery] bool forceLive = false)
    {
        try
        {
            // Null, empty or whitespace-only queries are rejected with 400 before any service
            // call.
            if (string.IsNullOrWhiteSpace(query))
            {
                return BadRequest("Search query is required");
            }

            // Limit results to prevent overly large responses
            take = Math.Min(take, 100);
            // Paging is clamped before the service call: take is capped at 100 and a negative skip
            // becomes 0, so ?skip=-3&take=250 is searched as skip=0, take=100.
            skip = Math.Max(skip, 0);

            // forceLive is passed through unchanged; its effect is decided by the service.
            var result = await _wingetService.SearchPackagesAsync(query, skip, take, forceLive);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching Winget packages for query: {Query}", query);
            return StatusCode(500, new { error = "Error searching packages" });
        }
    }

    /// <summary>
    /// Get a specific Winget package by ID
    /// </summary>
    [HttpGet("packages/{*packageId}")]
    public async Task<ActionResult<WingetPackage>> GetPackage(string packageId)
    {
        try
        {
            // The route uses a catch-all segment, so IDs containing slashes reach this action
            // whole; an empty or whitespace ID yields 400.
            if (string.IsNullOrWhiteSpace(packageId))
            {
                return BadRequest("Package ID is required");
            }

            var package = await _wingetService.GetPackageAsync(packageId, false);

            // A null from the service is reported as 404 naming the requested ID.
            if (package == null)
            {
                return NotFound($"Package not found: {packageId}");
            }

            return Ok(package);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching Winget package: {PackageId}", packageId);
            // Unlike most actions here, this 500 body is a plain string, not an object with an
            // error property.
            return StatusCode(500, "Error fetching package");
        }
    }

    /// <summary>
    /// Get popular Winget packages
    /// </summary>
    [HttpGet("popular")]
    public async Task<ActionResult<WingetSearchResult>> GetPopular(
        [FromQuery] int skip = 0,
        [FromQuery] int take = 24)
    {
        try
        {
            // Same clamping as Search, but with a default page size of 24.
            take = Math.Min(take, 100);
            skip = Math.Max(skip, 0);

            var result = await _wingetService.GetPopularPackagesAsync(skip, take);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching popular Winget packages");
            return StatusCode(500, new { error = "Error fetching popular packages" });
        }
    }

    /// <summary>
    /// Check if the current user has permission to publish to Intune (admin check).
    /// </summary>
    [HttpGet("can-publish")]
    public async Task<ActionResult<bool>> CanPublish()
    {
        // Returns the admin flag as a bare boolean with 200; there is no try/catch, so a failing
        // settings or directory lookup is not converted into the 500 body the other actions use.
        var isAdmin = await IsAdminAsync();
        return Ok(isAdmin);
    }

    /// <summary>
    /// Get cache status and statistics
    /// </summary>
    [HttpGet("cache/status")]
    public async Task<ActionResult> GetCacheStatus()
    {
        try
        {
            // Readable by any authenticated user; only triggering a sync is admin-gated.
            var stats = await _cacheService.GetSyncStatsAsync();
            return Ok(stats);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting cache status");
            return StatusCode(500, new { error = "Error getting cache status" });
        }
    }

    /// <summary>
    /// Manually trigger a cache sync (admin only)
    /// </summary>
    [HttpPost("cache/trigger-sync")]
    public async Task<ActionResult> TriggerCacheSync()
    {
        try
        {
            // The admin check comes before any sync work, and non-admins get 403 with an error
            // object.
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required to trigger cache sync" });

            _logger.LogInformation("Manual cache sync triggered by administrator");

            // Trigger the streaming sync
            await _streamingService.TriggerManualSyncAsync();

            return Ok(new { message = "Cache sync triggered successfully", status = "Sync is running in the background. Check cache/status for progress." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error triggering cache sync");
            return StatusCode(500, new { error = "Error triggering cache sync" });
        }
    }

    /// <summary>
    /// Publish a Winget package to Intune as a new line-of-business app
    /// </summary>
    [HttpPost("publish")]
    public async Task<ActionResult<PublishToIntuneResult>> PublishToIntune(
        [FromBody] PublishToIntuneRequest request)
    {
        try
        {
            // Authorization is checked before the body is validated, so a non-admin gets 403 even
            // for a request without a PackageId.
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new PublishToIntuneResult
                {
                    Success = false,
                    Message = "You do not have permission to publish packages. Admin access is required."
                });
            }

            if (string.IsNullOrWhiteSpace(request.PackageId))
            {
                return BadRequest("Package ID is required");
            }

            _logger.LogInformation("Publishing Winget package to Intune: {PackageId}", request.PackageId);

            var result = await _wingetService.PublishToIntuneAsync(request);

            // A failure reported by the service becomes 400 carrying the full result, so the
            // client still receives the service's Message.
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            // Logs the requested package ID with the exception but returns only a generic message
            // in the result body.
            _logger.LogError(ex, "Error publishing Winget package to Intune: {PackageId}", request.PackageId);
            return StatusCode(500, new PublishToIntuneResult
            {
                Success = false,
                Message = "Error publishing package to Intune"
            });
        }
    }

    // ==================== Update Management Endpoints ====================

    /// <summary>
    /// Get update management settings
    /// </summary>
    [HttpGet("updates/settings")]
    public async Task<ActionResult<WingetUpdateSettings>> GetUpdateSettings()
    {
        try
        {
            // Every update-management action repeats this gate and answers non-admins with 403 and
            // an anonymous error object instead of the typed result.
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required" });

            var settings = await _updateService.GetUpdateSettingsAsync();
            return Ok(settings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting update settings");
            return StatusCode(500, new { error = "Error getting update settings" });
        }
    }

    /// <summary>
    /// Get all tracked apps for update management
    /// </summary>
    [HttpGet("updates/tracked")]
    public async Task<ActionResult<IEnumerable<AppUpdateInfo>>> GetAllTrackedApps()
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required" });

            var apps = await _updateService.GetAllTrackedAppsAsync();
            return Ok(apps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting tracked apps");
            return StatusCode(500, new { error = "Error getting tracked apps" });
        }
    }

    /// <summary>
    /// Get apps with available updates
    /// </summary>
    [HttpGet("updates/available")]
    public async Task<ActionResult<IEnumerable<AppUpdateInfo>>> GetAppsWithUpdates()
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required" });

            var apps = await _updateService.GetAppsWithUpdatesAsync();
            return Ok(apps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting apps with updates");
            return StatusCode(500, new { error = "Error getting apps with updates" });
        }
    }

    /// <summary>
    /// Manually trigger update check
    /// </summary>
    [HttpPost("updates/check")]
    public async Task<ActionResult<WingetUpdateCheckResult>> CheckForUpdates()
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required" });

            _logger.LogInformation("Manual update check triggered");
            // Runs the service's full update check and returns its result unchanged.
            var result = await _updateService.CheckForUpdatesAsync();
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for updates");
            return StatusCode(500, new { error = "Error checking for updates" });
        }
    }

    /// <summary>
    /// Check a specific app for updates
    /// </summary>
    [HttpPost("updates/check/{appId}")]
    public async Task<ActionResult<AppUpdateInfo>> CheckAppForUpdate(string appId)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required" });

            var result = await _updateService.CheckAppForUpdateAsync(appId);
            // A null result is answered with 200 and hasUpdate false instead of 404, so a caller
            // cannot tell an unknown app from one that is up to date.
            if (result == null)
            {
                return Ok(new { hasUpdate = false, message = "No update available or app not found" });
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking app {AppId} for update", appId);
            return StatusCode(500, new { error = "Error checking for update" });
        }
    }

    /// <summary>
    /// Apply update to an app (update installer in Intune)
    /// </summary>
    [HttpPost("updates/apply/{appId}")]
    public async Task<ActionResult<ApplyUpdateResult>> ApplyUpdate(string appId)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required" });

            _logger.LogInformation("Applying update to app {AppId}", appId);
            var result = await _updateService.ApplyUpdateAsync(appId);
            
            // As with publishing, a failed ApplyUpdateResult is returned as 400 with its own
            // message, while exceptions yield a 500 with a fixed message pointing to the logs.
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying update to app {AppId}", appId);
            return StatusCode(500, new ApplyUpdateResult
            {
                Success = false,
                Message = "Error applying update. Check application logs for details."
            });
        }
    }

    /// <summary>
    /// Dismiss update notification for an app
    /// </summary>
    [HttpPost("updates/dismiss/{appId}")]
    public async Task<ActionResult> DismissUpdate(string appId)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
                return StatusCode(403, new { error = "Admin access required" });

            // The action returns 200 whenever the service call completes without throwing; any
            // exception becomes a 500.
            await _updateService.DismissUpdateAsync(appId);
            return Ok(new { message = "Update dismissed" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error dismissing update for app {AppId}", appId);
            return StatusCode(500, new { error = "Error dismissing update" });
        }
    }
}
