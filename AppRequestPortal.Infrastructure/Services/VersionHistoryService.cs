/*
 * Keeps a per-app history of version records in the database, with one record per app marked
 * Current and the rest Archived, and can restore an earlier version on request. RecordVersionAsync
 * adds a record and archives the app's Current ones. RollbackToVersionAsync checks the app and the
 * target record, copies the target's version string onto the app, moves the Current status through
 * SetCurrentVersionAsync and writes an audit entry. CleanupOldVersionsAsync prunes old records per
 * app, and GetRetentionStatsAsync summarizes all records in memory. Every method uses the one
 * injected database context, so changes tracked in one step are written by whichever
 * SaveChangesAsync runs next.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Service for tracking app version history and supporting rollbacks.
/// </summary>
public class VersionHistoryService : IVersionHistoryService
{
    /// <summary>
    /// Entities loaded through this context are tracked, so property changes on them are written
    /// only when SaveChangesAsync is called on it.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly ILogger<VersionHistoryService> _logger;
    private readonly IAuditService _auditService;

    public VersionHistoryService(
        AppDbContext dbContext,
        ILogger<VersionHistoryService> logger,
        IAuditService auditService)
    {
        _dbContext = dbContext;
        _logger = logger;
        _auditService = auditService;
    }

    /// <summary>
    /// Gets the version history for an app.
    /// </summary>
    public async Task<IEnumerable<AppVersionHistory>> GetVersionHistoryAsync(string appId)
    {
        // An appId with no records gives an empty list, newest RecordedAt first.
        return await _dbContext.AppVersionHistories
            .Where(v => v.AppId == appId)
            .OrderByDescending(v => v.RecordedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Records a new version in the history.
    /// </summary>
    public async Task<AppVersionHistory> RecordVersionAsync(
        string appId,
        string version,
        string? wingetPackageId = null,
        string? installerUrl = null,
        string? installerHash = null,
        long? installerSizeBytes = null,
        string? releaseNotes = null,
        string? updatedByUserId = null,
        string? updatedByUserName = null)
    {
        // Check if version already exists
        var existing = await _dbContext.AppVersionHistories
            .FirstOrDefaultAsync(v => v.AppId == appId && v.Version == version);

        // A repeated (appId, version) pair returns the stored record unchanged: the other
        // arguments are ignored and no statuses are touched.
        if (existing != null)
        {
            _logger.LogDebug("Version {Version} already exists for app {AppId}", version, appId);
            return existing;
        }

        // Mark previous version as not current
        var previousVersions = await _dbContext.AppVersionHistories
            .Where(v => v.AppId == appId && v.Status == VersionStatus.Current)
            .ToListAsync();

        // Every Current record for the app is archived, not just one, so the new record is the
        // only Current one this method leaves behind.
        foreach (var prev in previousVersions)
        {
            prev.Status = VersionStatus.Archived;
        }

        // Get the app for Intune app ID
        var app = await _dbContext.Apps.FindAsync(appId);

        // IntuneAppId is null when no app row exists, and the record is still saved. Rollback
        // eligibility depends only on installerUrl: null or "" gives false, and
        // RollbackToVersionAsync later refuses such a record.
        var versionHistory = new AppVersionHistory
        {
            AppId = appId,
            Version = version,
            WingetPackageId = wingetPackageId,
            InstallerUrl = installerUrl,
            InstallerHash = installerHash,
            InstallerSizeBytes = installerSizeBytes,
            IntuneAppId = app?.IntuneAppId,
            ReleaseNotes = releaseNotes,
            UpdatedByUserId = updatedByUserId,
            UpdatedByUserName = updatedByUserName,
            Status = VersionStatus.Current,
            IsRollbackAvailable = !string.IsNullOrEmpty(installerUrl)
        };

        _dbContext.AppVersionHistories.Add(versionHistory);
        // One save writes the archived statuses and the new record together.
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation(
            "Recorded version {Version} for app {AppId} by {User}",
            version, appId, updatedByUserName ?? "System");

        return versionHistory;
    }

    /// <summary>
    /// Sets a version as the current active version.
    /// </summary>
    public async Task SetCurrentVersionAsync(string appId, string versionId)
    {
        // All of the app's records are loaded so each can be set. If versionId matches none of
        // them, every record becomes Archived and the app is left with no Current record.
        var versions = await _dbContext.AppVersionHistories
            .Where(v => v.AppId == appId)
            .ToListAsync();

        foreach (var version in versions)
        {
            version.Status = version.Id == versionId
                ? VersionStatus.Current
                : VersionStatus.Archived;
        }

        // This save also writes any other pending changes on the shared context. During a
        // rollback, that includes the app edits made just before the call.
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Rolls back an app to a previous version.
    /// </summary>
    public async Task<RollbackResult> RollbackToVersionAsync(string appId, string versionId, string userId, string userName)
    {
        var result = new RollbackResult();

        try
        {
            var app = await _dbContext.Apps.FindAsync(appId);
            if (app == null)
            {
                result.Success = false;
                result.Message = "App not found";
                return result;
            }

            // Matching on both Id and AppId means an id belonging to another app's record gives
            // "Version not found".
            var targetVersion = await _dbContext.AppVersionHistories
                .FirstOrDefaultAsync(v => v.Id == versionId && v.AppId == appId);

            if (targetVersion == null)
            {
                result.Success = false;
                result.Message = "Version not found";
                return result;
            }

            // Records saved without an installer URL are rejected here before anything is changed.
            if (!targetVersion.IsRollbackAvailable)
            {
                result.Success = false;
                result.Message = "This version is not available for rollback";
                return result;
            }

            // The old version string is read before the app is overwritten, so the audit text and
            // the result can show both versions.
            result.PreviousVersion = app.Version;
            result.RestoredVersion = targetVersion.Version;

            // Update app to rolled back version
            app.Version = targetVersion.Version;
            app.UpdateAvailable = false;
            app.LastUpdateCheckDate = DateTime.UtcNow;

            // Update version history status
            await SetCurrentVersionAsync(appId, versionId);

            // The app edits were already written by the save inside SetCurrentVersionAsync,
            // because both use the same context.
            await _dbContext.SaveChangesAsync();

            // The audit entry is written only after the saves. If it throws, the catch below
            // reports failure even though the database changes stay saved.
            await _auditService.LogAsync(
                userId,
                userName,
                "VersionRollback",
                "App",
                appId,
                $"Rolled back from version {result.PreviousVersion} to {result.RestoredVersion}");

            result.Success = true;
            result.Message = $"Successfully rolled back to version {result.RestoredVersion}";

            _logger.LogInformation(
                "Rolled back app {AppId} from version {OldVersion} to {NewVersion} by {User}",
                appId, result.PreviousVersion, result.RestoredVersion, userName);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result that carries the exception message, so callers
            // never see the exception itself.
            _logger.LogError(ex, "Error rolling back app {AppId} to version {VersionId}", appId, versionId);
            result.Success = false;
            result.Message = $"Error during rollback: {ex.Message}";
            return result;
        }
    }

    /// <summary>
    /// Cleans up old version history entries based on retention policy.
    /// </summary>
    public async Task<CleanupResult> CleanupOldVersionsAsync(int maxVersionsToKeep = 10, int maxAgeInDays = 365)
    {
        var result = new CleanupResult();
        // With the default of 365, only records made more than a year before now pass the age
        // test.
        var cutoffDate = DateTime.UtcNow.AddDays(-maxAgeInDays);

        try
        {
            // Get all apps that have version history
            var appIds = await _dbContext.AppVersionHistories
                .Select(v => v.AppId)
                .Distinct()
                .ToListAsync();

            // This counts every app that has history, including apps where nothing is removed or
            // an error occurs.
            result.AppsProcessed = appIds.Count;

            // For one app with 12 records and maxVersionsToKeep 10, only the two oldest are
            // candidates. One of them is removed only if it is not Current and was recorded before
            // the cutoff, so one 400 days old goes and one 100 days old stays.
            foreach (var appId in appIds)
            {
                try
                {
                    // Get versions for this app, ordered by recorded date
                    var versions = await _dbContext.AppVersionHistories
                        .Where(v => v.AppId == appId)
                        .OrderByDescending(v => v.RecordedAt)
                        .ToListAsync();

                    // Find versions to remove (beyond the newest ones kept, not active, older than maxAgeInDays)
                    var versionsToRemove = versions
                        .Skip(maxVersionsToKeep)
                        .Where(v => v.Status != VersionStatus.Current)
                        .Where(v => v.RecordedAt < cutoffDate)
                        .ToList();

                    // Remove the old versions
                    foreach (var versionToRemove in versionsToRemove)
                    {
                        // Null sizes count as zero. The total comes from stored sizes, not from
                        // files deleted.
                        result.BytesFreed += versionToRemove.InstallerSizeBytes ?? 0;
                        // This only marks the record for deletion; nothing is deleted until the
                        // single save after the loop.
                        _dbContext.AppVersionHistories.Remove(versionToRemove);
                        result.VersionsRemoved++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one app is recorded and the loop continues. Removals already
                    // marked before the failure are still saved later.
                    result.Errors.Add($"Error processing app {appId}: {ex.Message}");
                    _logger.LogError(ex, "Error cleaning up versions for app {AppId}", appId);
                }
            }

            // One save covers all apps. If it throws, the outer catch adds a global error, but the
            // returned counts still include removals that were not saved.
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Version cleanup complete: {AppsProcessed} apps processed, {VersionsRemoved} versions removed, {BytesFreed} bytes freed",
                result.AppsProcessed, result.VersionsRemoved, result.BytesFreed);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during version cleanup");
            result.Errors.Add($"Global error: {ex.Message}");
            return result;
        }
    }

    /// <summary>
    /// Gets statistics about version history retention.
    /// </summary>
    public async Task<VersionRetentionStats> GetRetentionStatsAsync()
    {
        var stats = new VersionRetentionStats();

        // The whole history table is loaded into memory, and every figure below is computed there.
        var allVersions = await _dbContext.AppVersionHistories.ToListAsync();

        // An empty table returns default stats and keeps Min and Max from running over an empty
        // list.
        if (!allVersions.Any())
        {
            return stats;
        }

        stats.TotalAppsWithHistory = allVersions.Select(v => v.AppId).Distinct().Count();
        stats.TotalVersionsTracked = allVersions.Count;
        // Only Archived records count, so each app's Current record is left out even when it has
        // an installer URL.
        stats.VersionsAvailableForRollback = allVersions.Count(v => v.IsRollbackAvailable && v.Status == VersionStatus.Archived);
        stats.TotalStorageUsedBytes = allVersions.Sum(v => v.InstallerSizeBytes ?? 0);
        stats.OldestVersionDate = allVersions.Min(v => v.RecordedAt);
        stats.NewestVersionDate = allVersions.Max(v => v.RecordedAt);

        return stats;
    }
}
