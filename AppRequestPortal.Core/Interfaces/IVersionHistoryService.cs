using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Service for managing app version history
/// </summary>
public interface IVersionHistoryService
{
    /// <summary>
    /// Gets the version history for an app
    /// </summary>
    Task<IEnumerable<AppVersionHistory>> GetVersionHistoryAsync(string appId);

    /// <summary>
    /// Records a new version change for an app
    /// </summary>
    /// <param name="appId">The app ID</param>
    /// <param name="version">The version string</param>
    /// <param name="wingetPackageId">Optional winget package ID</param>
    /// <param name="installerUrl">Optional installer URL (for non-winget apps)</param>
    /// <param name="installerHash">Optional installer hash (for non-winget apps)</param>
    /// <param name="installerSizeBytes">Optional installer size (for non-winget apps)</param>
    /// <param name="releaseNotes">Optional release notes</param>
    /// <param name="updatedByUserId">ID of user who triggered the update</param>
    /// <param name="updatedByUserName">Name of user who triggered the update</param>
    Task<AppVersionHistory> RecordVersionAsync(
        string appId,
        string version,
        string? wingetPackageId = null,
        string? installerUrl = null,
        string? installerHash = null,
        long? installerSizeBytes = null,
        string? releaseNotes = null,
        string? updatedByUserId = null,
        string? updatedByUserName = null);

    /// <summary>
    /// Sets a version as the current version for an app
    /// </summary>
    Task SetCurrentVersionAsync(string appId, string versionId);

    /// <summary>
    /// Rolls back an app to a previous version
    /// </summary>
    Task<RollbackResult> RollbackToVersionAsync(string appId, string versionId, string userId, string userName);

    /// <summary>
    /// Performs cleanup of old versions according to retention policies.
    /// </summary>
    Task<CleanupResult> CleanupOldVersionsAsync(
        int maxVersionsToKeep = 10,
        int maxAgeInDays = 365);

    /// <summary>
    /// Gets statistics about version retention
    /// </summary>
    Task<VersionRetentionStats> GetRetentionStatsAsync();
}
