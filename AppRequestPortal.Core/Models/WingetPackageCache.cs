/*
 * One cached winget package row, with tags and installers kept as JSON text, plus a category, a
 * popularity rank and creation, update and expiry stamps.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// A winget package cached from the repository, with its installers and tags as JSON.
/// </summary>
public class WingetPackageCache
{
    public int Id { get; set; }
    /// <summary>
    /// AppDbContext puts a unique index on this, so there is one row per package id.
    /// </summary>
    public string PackageId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string? LatestVersion { get; set; }
    public string? Description { get; set; }
    public string? Homepage { get; set; }
    public string? License { get; set; }
    public string? IconUrl { get; set; }
    public string? TagsJson { get; set; }
    public string? InstallersJson { get; set; }
    public string? Category { get; set; }
    public int? PopularityRank { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless the writer sets it.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
}
