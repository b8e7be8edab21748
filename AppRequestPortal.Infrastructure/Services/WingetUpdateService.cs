/*
 * Checks portal apps that carry a Winget package ID for newer versions, records each check's
 * outcome on the app row, and turns an accepted update into a deployment record plus a queued
 * packaging job. The bulk and single-app checks both call CheckAppForUpdateInternalAsync. That
 * method only edits the tracked App entity, so the calling method must follow it with
 * SaveChangesAsync on the same DbContext. Version comparison tries System.Version first and falls
 * back to comparing numeric segments. The read methods project app rows into AppUpdateInfo, and
 * the settings method combines portal settings with counts taken from the app table.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.Infrastructure.Services;

public class WingetUpdateService : IWingetUpdateService
{
    /// <summary>
    /// Shared by every method here. Property changes made by the internal check are only persisted
    /// when a public method later calls SaveChangesAsync on this context.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly IWingetService _wingetService;
    private readonly IPortalSettingsService _settingsService;
    private readonly UpdateDeploymentService _deploymentService;
    private readonly IWin32AppService _win32AppService;
    private readonly ILogger<WingetUpdateService> _logger;

    public WingetUpdateService(
        AppDbContext dbContext,
        IWingetService wingetService,
        IPortalSettingsService settingsService,
        UpdateDeploymentService deploymentService,
        IWin32AppService win32AppService,
        ILogger<WingetUpdateService> logger)
    {
        _dbContext = dbContext;
        _wingetService = wingetService;
        _settingsService = settingsService;
        _deploymentService = deploymentService;
        _win32AppService = win32AppService;
        _logger = logger;
    }

    /// <summary>
    /// Checks apps one at a time and saves all of their changes in a single SaveChangesAsync after
    /// the loop. A Winget fetch failure is handled inside the internal check, which records the
    /// FetchFailed status and returns null, so it never raises ChecksFailed. Only other exceptions
    /// from a single app are counted and collected without stopping the loop. A failure while
    /// loading or saving is logged and rethrown.
    /// </summary>
    public async Task<WingetUpdateCheckResult> CheckForUpdatesAsync()
    {
        var result = new WingetUpdateCheckResult();

        try
        {
            // Get all apps that have Winget package IDs (these are the ones we can check for updates)
            var appsWithWingetIds = await _dbContext.Apps
                .Where(a => a.SourceWingetPackageId != null)
                .ToListAsync();

            result.AppsChecked = appsWithWingetIds.Count;
            _logger.LogInformation("Checking {Count} apps for Winget updates", appsWithWingetIds.Count);

            foreach (var app in appsWithWingetIds)
            {
                try
                {
                    var updateInfo = await CheckAppForUpdateInternalAsync(app);
                    
                    // updateInfo is non-null only when the internal check has just set
                    // UpdateAvailable to true, so both conditions hold together.
                    if (updateInfo != null && app.UpdateAvailable)
                    {
                        result.UpdatesAvailable++;
                        result.AppsWithUpdates.Add(updateInfo);
                    }
                }
                catch (Exception ex)
                {
                    result.ChecksFailed++;
                    result.Errors.Add($"{app.DisplayName}: {ex.Message}");
                    _logger.LogWarning(ex, "Failed to check update for app {AppId} ({PackageId})", 
                        app.Id, app.SourceWingetPackageId);
                }
            }

            // Save changes
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Update check complete. Checked: {Checked}, Updates: {Updates}, Failed: {Failed}",
                result.AppsChecked, result.UpdatesAvailable, result.ChecksFailed);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during bulk update check");
            throw;
        }
    }

    /// <summary>
    /// Returns null without saving when the app is missing or has a null or empty package ID.
    /// Otherwise it saves whatever the internal check recorded, including a FetchFailed or NotFound
    /// status, in which case the method still returns null.
    /// </summary>
    public async Task<AppUpdateInfo?> CheckAppForUpdateAsync(string appId)
    {
        var app = await _dbContext.Apps.FindAsync(appId);
        if (app == null)
        {
            _logger.LogWarning("App not found: {AppId}", appId);
            return null;
        }

        if (string.IsNullOrEmpty(app.SourceWingetPackageId))
        {
            _logger.LogWarning("App {AppId} does not have a Winget package ID", appId);
            return null;
        }

        var updateInfo = await CheckAppForUpdateInternalAsync(app);
        await _dbContext.SaveChangesAsync();

        return updateInfo;
    }

    /// <summary>
    /// Expects an App tracked by _dbContext and never saves. On a fetch failure or a missing
    /// package it returns early, leaving UpdateAvailable and LatestAvailableVersion as the previous
    /// successful check left them.
    /// </summary>
    private async Task<AppUpdateInfo?> CheckAppForUpdateInternalAsync(App app)
    {
        if (string.IsNullOrEmpty(app.SourceWingetPackageId))
            return null;

        _logger.LogDebug("Checking for updates: {AppName} ({PackageId})", 
            app.DisplayName, app.SourceWingetPackageId);

        // Always update the checked timestamp regardless of outcome
        app.LastUpdateCheckDate = DateTime.UtcNow;

        // Handle Winget API exceptions separately (network errors, timeouts, etc.)
        Core.Interfaces.WingetPackage? latestPackage;
        // A network error or timeout is stored as the FetchFailed status together with the
        // exception text, so the UI can tell it apart from a missing package.
        try
        {
            latestPackage = await _wingetService.GetPackageAsync(app.SourceWingetPackageId, true);
        }
        catch (Exception wingetEx)
        {
            _logger.LogWarning(wingetEx,
                "Winget package fetch failed for {PackageId}: {Message}",
                app.SourceWingetPackageId, wingetEx.Message);

            app.LastUpdateCheckStatus = WingetUpdateCheckStatus.FetchFailed;
            app.LastUpdateCheckStatusMessage = wingetEx.Message;
            return null;
        }

        // A null result is read as the package no longer existing in the repository, and it is
        // recorded as NotFound with an explanatory message.
        if (latestPackage == null)
        {
            _logger.LogWarning("Winget package not found: {PackageId}", app.SourceWingetPackageId);
            app.LastUpdateCheckStatus = WingetUpdateCheckStatus.NotFound;
            app.LastUpdateCheckStatusMessage =
                $"Package '{app.SourceWingetPackageId}' was not found in the Winget repository. It may have been renamed or removed.";
            return null;
        }

        // Successfully retrieved package info — clear any previous error
        app.LastUpdateCheckStatus = WingetUpdateCheckStatus.Success;
        app.LastUpdateCheckStatusMessage = null;
        app.LatestAvailableVersion = latestPackage.Version;

        // Compare versions
        var currentVersion = app.Version ?? "0.0.0";
        // Missing versions default to "0.0.0". For example, a null app.Version with a latest
        // version of "2.1" counts as an update.
        var latestVersion = latestPackage.Version ?? "0.0.0";

        var hasUpdate = IsNewerVersion(latestVersion, currentVersion);
        // Overwritten on every successful check, so an update cleared by DismissUpdateAsync comes
        // back on the next check if the Winget version is still newer.
        app.UpdateAvailable = hasUpdate;

        _logger.LogDebug(
            "Version check for {AppName}: current={Current}, latest={Latest}, hasUpdate={HasUpdate}",
            app.DisplayName, currentVersion, latestVersion, hasUpdate);

        if (hasUpdate)
        {
            // DetectedAt is the current time and is not stored on the app. Later reads report
            // LastUpdateCheckDate instead.
            return new AppUpdateInfo
            {
                AppId = app.Id,
                DisplayName = app.DisplayName,
                WingetPackageId = app.SourceWingetPackageId,
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion,
                Publisher = app.Publisher,
                DetectedAt = DateTime.UtcNow,
                IconBase64 = app.IconBase64
            };
        }

        return null;
    }

    /// <summary>
    /// The projection runs as a database query. It fills missing versions with "Unknown" and leaves
    /// UpdateAvailable and RingTemplateName unset on the results.
    /// </summary>
    public async Task<IEnumerable<AppUpdateInfo>> GetAppsWithUpdatesAsync()
    {
        return await _dbContext.Apps
            .Where(a => a.UpdateAvailable && a.SourceWingetPackageId != null)
            .Select(a => new AppUpdateInfo
            {
                AppId = a.Id,
                DisplayName = a.DisplayName,
                WingetPackageId = a.SourceWingetPackageId!,
                CurrentVersion = a.Version ?? "Unknown",
                LatestVersion = a.LatestAvailableVersion ?? "Unknown",
                Publisher = a.Publisher,
                DetectedAt = a.LastUpdateCheckDate,
                IconBase64 = a.IconBase64,
                LastCheckStatus = a.LastUpdateCheckStatus,
                LastCheckStatusMessage = a.LastUpdateCheckStatusMessage,
                AutoDeployOverride = a.AutoDeployOverride
            })
            .ToListAsync();
    }

    /// <summary>
    /// LatestVersion falls back to the current version, so an app that was never checked shows
    /// matching versions. RingTemplateName is the template name of the first ring config for the
    /// app that has UseRings set and a template, or null if there is none.
    /// </summary>
    public async Task<IEnumerable<AppUpdateInfo>> GetAllTrackedAppsAsync()
    {
        return await _dbContext.Apps
            .Where(a => a.SourceWingetPackageId != null)
            .OrderBy(a => a.DisplayName)
            .Select(a => new AppUpdateInfo
            {
                AppId = a.Id,
                DisplayName = a.DisplayName,
                WingetPackageId = a.SourceWingetPackageId!,
                CurrentVersion = a.Version ?? "Unknown",
                LatestVersion = a.LatestAvailableVersion ?? a.Version ?? "Unknown",
                Publisher = a.Publisher,
                DetectedAt = a.LastUpdateCheckDate,
                IconBase64 = a.IconBase64,
                LastCheckStatus = a.LastUpdateCheckStatus,
                LastCheckStatusMessage = a.LastUpdateCheckStatusMessage,
                UpdateAvailable = a.UpdateAvailable,
                AutoDeployOverride = a.AutoDeployOverride,
                RingTemplateName = _dbContext.AppUpdateRingConfigs
                    .Where(c => c.AppId == a.Id && c.UseRings && c.TemplateId != null)
                    .Select(c => c.Template!.Name)
                    .FirstOrDefault()
            })
            .ToListAsync();
    }

    /// <summary>
    /// The three guards return a failed result instead of throwing. The package is fetched again
    /// rather than trusting LatestAvailableVersion, so the target can be newer than the version the
    /// UI displayed.
    /// </summary>
    public async Task<ApplyUpdateResult> ApplyUpdateAsync(string appId)
    {
        var app = await _dbContext.Apps.FindAsync(appId);
        if (app == null)
        {
            return new ApplyUpdateResult { Success = false, Message = "App not found" };
        }

        if (string.IsNullOrEmpty(app.SourceWingetPackageId))
        {
            return new ApplyUpdateResult { Success = false, Message = "App does not have a Winget package ID" };
        }

        if (!app.UpdateAvailable)
        {
            return new ApplyUpdateResult { Success = false, Message = "No update available for this app" };
        }

        try
        {
            _logger.LogInformation(
                "Applying update to app {AppId} from {Current} to {Latest}",
                appId, app.Version, app.LatestAvailableVersion);

            // Get the latest package info from Winget
            var latestPackage = await _wingetService.GetPackageAsync(app.SourceWingetPackageId, true);
            
            if (latestPackage == null)
            {
                return new ApplyUpdateResult { Success = false, Message = "Could not retrieve package details from Winget" };
            }

            // Read before anything changes, because the deployment record and the job's status
            // message both need the old version.
            var previousVersion = app.Version;
            var targetVersion = latestPackage.Version;

            // IMPORTANT: Create deployment record BEFORE updating the app
            var deployment = await _deploymentService.CreateDeploymentAsync(
                appId, 
                previousVersion ?? "unknown", 
                targetVersion, 
                "System (Auto-Update)");
            
            // Log whether this is a ring-based or direct deployment
            var ringMode = deployment.Rings.Any(r => r.TargetType == "Group") ? "ringed" : "ringless";
            // The mode is "ringed" when any ring of the created deployment has the target type
            // "Group", and "ringless" otherwise. It is used only in log messages.
            _logger.LogInformation(
                "Created {Mode} deployment {DeploymentId} for app {AppId}: {Previous} -> {New}",
                ringMode, deployment.Id, appId, previousVersion, targetVersion);

            // Create packaging job with type "Update"
            var packagingJob = new PackagingJob
            {
                WingetPackageId = app.SourceWingetPackageId,
                PackageName = app.DisplayName,
                PackageVersion = targetVersion,
                Publisher = app.Publisher,
                Description = app.Description,
                IconBase64 = app.IconBase64,
                Architecture = app.Architecture,
                Locale = app.Locale,
                UsePsadt = true,
                JobType = "Update",
                ParentAppId = app.Id, // Track which app this update is for
                CreatedBy = "System (Auto-Update)",
                Status = PackagingJobStatus.Pending,
                StatusMessage = $"Update deployment: {previousVersion} to {targetVersion}"
            };

            // deployment.PackagingJobId is copied from packagingJob.JobId right after Add and
            // before any save, so the link depends on JobId already having a value at this point.
            _dbContext.Set<PackagingJob>().Add(packagingJob);
            
            // Link deployment to packaging job
            deployment.PackagingJobId = packagingJob.JobId;
            
            // Clear the update flag (after deployment record is created)
            app.UpdateAvailable = false;
            // The save that follows writes the new job and these app changes in one call, before
            // the job is queued. app.Version stays at the old value, so a later check still
            // compares against it.
            app.LastUpdateCheckDate = DateTime.UtcNow;
            
            // Note: We don't update app.Version here - it will be updated when the Intune app is updated
            // LatestAvailableVersion remains set to show what version we're updating TO
            
            await _dbContext.SaveChangesAsync();

            // Queue the packaging job
            await _win32AppService.QueuePackagingJobAsync(packagingJob);

            _logger.LogInformation(
                "Created and queued packaging job {JobId} (type: Update, {Mode}) for app {AppId}: {Previous} -> {New}",
                packagingJob.JobId, ringMode, appId, previousVersion, targetVersion);

            // Success means the job was saved and queued, not that the Intune app has already been
            // updated.
            return new ApplyUpdateResult
            {
                Success = true,
                Message = $"Packaging job created to update from {previousVersion} to {targetVersion}. The app will be updated in Intune when packaging completes.",
                PreviousVersion = previousVersion,
                NewVersion = targetVersion
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one raised after the deployment was created, becomes a
            // failed result instead of being rethrown.
            _logger.LogError(ex, "Error applying update to app {AppId}", appId);
            return new ApplyUpdateResult { Success = false, Message = $"Error applying update: {ex.Message}" };
        }
    }

    /// <summary>
    /// Clears only the flag. LatestAvailableVersion and the check status are kept, and a missing
    /// app is logged and ignored.
    /// </summary>
    public async Task DismissUpdateAsync(string appId)
    {
        var app = await _dbContext.Apps.FindAsync(appId);
        if (app == null)
        {
            _logger.LogWarning("Cannot dismiss update - app not found: {AppId}", appId);
            return;
        }

        app.UpdateAvailable = false;
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Dismissed update notification for app {AppId}", appId);
    }

    public async Task<WingetUpdateSettings> GetUpdateSettingsAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        
        // Get counts
        var trackedCount = await _dbContext.Apps.CountAsync(a => a.SourceWingetPackageId != null);
        // Counts only tracked apps, using the same package-ID condition as
        // GetAppsWithUpdatesAsync, so the number matches the length of that list.
        var updatesCount = await _dbContext.Apps.CountAsync(a => a.UpdateAvailable && a.SourceWingetPackageId != null);
        
        // Get last check date (most recent LastUpdateCheckDate)
        var lastCheck = await _dbContext.Apps
            .Where(a => a.LastUpdateCheckDate != null)
            .MaxAsync(a => (DateTime?)a.LastUpdateCheckDate);

        // LastCheckDate is null when no app has ever been checked. The nullable cast in the Max
        // query makes an empty set return null instead of throwing.
        return new WingetUpdateSettings
        {
            Enabled = settings.WingetUpdateCheckEnabled,
            IntervalHours = settings.WingetUpdateCheckIntervalHours,
            NotificationsEnabled = settings.WingetUpdateNotificationsEnabled,
            LastCheckDate = lastCheck,
            TrackedAppsCount = trackedCount,
            UpdatesAvailableCount = updatesCount
        };
    }

    /// <summary>
    /// Compares two version strings to determine if the new version is newer.
    /// Handles common version formats like "1.2.3", "v2.0", "1.0.0-beta", etc.
    /// </summary>
    internal static bool IsNewerVersion(string newVersion, string currentVersion)
    {
        // Clean up versions (remove 'v' prefix)
        newVersion = CleanVersionString(newVersion);
        // Null or empty input becomes "0.0.0" before parsing, so neither side is ever null.
        currentVersion = CleanVersionString(currentVersion);

        // Try to parse as .NET Version (handles most standard formats)
        if (Version.TryParse(newVersion, out var newVer) && 
            Version.TryParse(currentVersion, out var currentVer))
        {
            // Version.TryParse needs two to four purely numeric parts, so "5" or "1.0.0-beta" skip
            // this branch. Example: "1.2" against "1.2.0" has Build values of -1 and 0, both
            // normalised to 0, so the result is false.
            return NormalizeVersion(newVer) > NormalizeVersion(currentVer);
        }

        // Fallback to comparison of numeric portions
        var newParts = newVersion.Split('.', '-', '+').Select(ParseVersionPart).ToArray();
        // Splits on '.', '-' and '+' and keeps each part's leading digits. For example,
        // "1.0.0-beta" becomes [1,0,0,0] and "2.0-rc2" becomes [2,0,0].
        var currentParts = currentVersion.Split('.', '-', '+').Select(ParseVersionPart).ToArray();

        // Parts are compared left to right, and the first one that differs decides. "2.0-rc2"
        // against "1.9" gives 2 > 1 at index 0, so the result is true.
        for (int i = 0; i < Math.Max(newParts.Length, currentParts.Length); i++)
        {
            var newPart = i < newParts.Length ? newParts[i] : 0;
            var currentPart = i < currentParts.Length ? currentParts[i] : 0;

            if (newPart > currentPart) return true;
            if (newPart < currentPart) return false;
        }

        // A pre-release suffix with no digits becomes 0, so "1.0.0-beta" and "1.0.0" count as
        // equal, and neither is reported as newer.
        return false; // Versions are equal
    }

    // Treats missing build/revision components as 0 so "1.2" equals "1.2.0"
    private static Version NormalizeVersion(Version version)
    {
        // Major and Minor are always at least 0 after a successful parse. Only Build and Revision
        // can be -1 and need clamping.
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    private static string CleanVersionString(string? version)
    {
        // TrimStart removes every leading 'v' or 'V', so "vV1.0" becomes "1.0". Any other prefix
        // is left in place for the parsers.
        if (string.IsNullOrEmpty(version)) return "0.0.0";
        
        // Remove common prefixes
        version = version.TrimStart('v', 'V');
        
        return version;
    }

    private static int ParseVersionPart(string part)
    {
        // Only leading digits count: "10beta" gives 10, and "beta" or an empty part gives 0. A
        // digit run too large for int also fails TryParse and gives 0.
        return int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out var num) 
            ? num 
            : 0;
    }
}
