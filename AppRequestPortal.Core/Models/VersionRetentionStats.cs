/*
 * Carries summary figures on stored app version history: how many apps and versions are kept, how
 * many versions can be rolled back to, the bytes used, and the nullable oldest and newest version
 * dates.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// Figures on the version history kept.
/// </summary>
public class VersionRetentionStats
{
    public int TotalAppsWithHistory { get; set; }
    public int TotalVersionsTracked { get; set; }
    public int VersionsAvailableForRollback { get; set; }
    public long TotalStorageUsedBytes { get; set; }
    public DateTime? OldestVersionDate { get; set; }
    public DateTime? NewestVersionDate { get; set; }
}
