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

/// <summary>
/// An app that tracks a winget package, with what the last check found.
/// </summary>
public class AppUpdateInfo
{
    public string AppId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? WingetPackageId { get; set; }
    public string? Publisher { get; set; }
    public string? IconBase64 { get; set; }
    public string? CurrentVersion { get; set; }
    public string? LatestVersion { get; set; }
    public bool UpdateAvailable { get; set; }
    public DateTime? DetectedAt { get; set; }
    public WingetUpdateCheckStatus LastCheckStatus { get; set; }
    public string? LastCheckStatusMessage { get; set; }
    public bool? AutoDeployOverride { get; set; }
    public string? RingTemplateName { get; set; }
}

public class WingetUpdateCheckResult
{
    public int AppsChecked { get; set; }
    public int UpdatesAvailable { get; set; }
    public int ChecksFailed { get; set; }
    public List<AppUpdateInfo> AppsWithUpdates { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

public class ApplyUpdateResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? PreviousVersion { get; set; }
    public string? NewVersion { get; set; }
}

public class WingetUpdateSettings
{
    public bool Enabled { get; set; }
    public int IntervalHours { get; set; }
    public bool NotificationsEnabled { get; set; }
    public DateTime? LastCheckDate { get; set; }
    public int TrackedAppsCount { get; set; }
    public int UpdatesAvailableCount { get; set; }
}
