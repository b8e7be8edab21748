using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Service for managing WinGet package update lifecycle
/// </summary>
public interface IWingetUpdateService
{
    /// <summary>
    /// Checks all tracked apps for available updates
    /// </summary>
    Task<WingetUpdateCheckResult> CheckForUpdatesAsync();

    /// <summary>
    /// Gets update info for a specific app
    /// </summary>
    Task<AppUpdateInfo?> CheckAppForUpdateAsync(string appId);

    /// <summary>
    /// Gets apps with updates
    /// </summary>
    Task<IEnumerable<AppUpdateInfo>> GetAppsWithUpdatesAsync();

    /// <summary>
    /// Gets all tracked apps
    /// </summary>
    Task<IEnumerable<AppUpdateInfo>> GetAllTrackedAppsAsync();

    /// <summary>
    /// Applies the update for an app
    /// </summary>
    Task<ApplyUpdateResult> ApplyUpdateAsync(string appId);

    /// <summary>
    /// Dismisses an update
    /// </summary>
    Task DismissUpdateAsync(string appId);

    /// <summary>
    /// Gets the update settings
    /// </summary>
    Task<WingetUpdateSettings> GetUpdateSettingsAsync();
}
