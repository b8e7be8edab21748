using System.Linq.Expressions;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Service for managing the GLOBAL (shared) winget package cache.
/// </summary>
public class WingetCacheService
{
    private readonly AppDbContext _dbContext;
    private readonly ILogger<WingetCacheService> _logger;

    public WingetCacheService(AppDbContext dbContext, ILogger<WingetCacheService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Check if the cache is empty (needs first-time population)
    /// </summary>
    public async Task<bool> IsCacheEmptyAsync()
    {
        return !await _dbContext.WingetPackageCache.AnyAsync();
    }

    /// <summary>
    /// Get total cached package count
    /// </summary>
    public async Task<int> GetCachedPackageCountAsync()
    {
        return await _dbContext.WingetPackageCache.CountAsync();
    }

    /// <summary>
    /// Check if a specific package is cached
    /// </summary>
    public async Task<bool> IsPackageCachedAsync(string packageId)
    {
        return await _dbContext.WingetPackageCache
            .AnyAsync(p => p.PackageId == packageId);
    }

    /// <summary>
    /// Get a cached package by ID
    /// </summary>
    public async Task<WingetPackageCache?> GetCachedPackageAsync(string packageId)
    {
        return await _dbContext.WingetPackageCache
            .FirstOrDefaultAsync(p => p.PackageId == packageId);
    }

    /// <summary>
    /// Search cached packages by query
    /// </summary>
    public async Task<List<WingetPackageCache>> SearchCacheAsync(string query, int skip = 0, int take = 30)
    {
        // ToLower on both sides makes the match case-insensitive whatever the database collation.
        // A null query throws here, and an empty query matches every row because Contains("") is
        // true.
        var lowerQuery = query.ToLower();
        
        return await _dbContext.WingetPackageCache
            .Where(p =>
                p.PackageId.ToLower().Contains(lowerQuery) ||
                p.Name.ToLower().Contains(lowerQuery) ||
                p.Publisher.ToLower().Contains(lowerQuery) ||
                (p.Description != null && p.Description.ToLower().Contains(lowerQuery)))
            .OrderByDescending(p => p.LastUpdated)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Search cached packages and return up to maxResults. Uses database-side filtering and take.
    /// </summary>
    public async Task<List<WingetPackageCache>> SearchCacheAllAsync(string query, int maxResults = 200)
    {
        var lowerQuery = query.ToLower();
        
        return await _dbContext.WingetPackageCache
            .Where(p =>
                p.PackageId.ToLower().Contains(lowerQuery) ||
                p.Name.ToLower().Contains(lowerQuery) ||
                p.Publisher.ToLower().Contains(lowerQuery) ||
                (p.Description != null && p.Description.ToLower().Contains(lowerQuery)))
            .OrderByDescending(p => p.LastUpdated)
            .Take(maxResults)
            .ToListAsync();
    }

    /// <summary>
    /// Get popular packages (by popularity rank)
    /// </summary>
    public async Task<(List<WingetPackageCache> Packages, int TotalCount)> GetPopularPackagesAsync(int skip = 0, int take = 24)
    {
        // Only ranked packages count, with rank 1 first. The count and the page are two separate
        // queries, so concurrent writes can make them disagree.
        var query = _dbContext.WingetPackageCache
            .Where(p => p.PopularityRank.HasValue)
            .OrderBy(p => p.PopularityRank);
        
        // TotalCount ignores skip and take, so callers can work out the number of pages: 50 ranked
        // packages with take 24 gives 3 pages.
        var totalCount = await query.CountAsync();
        var packages = await query.Skip(skip).Take(take).ToListAsync();
        
        return (packages, totalCount);
    }

    /// <summary>
    /// Get all packages that have a popularity rank (used for priority sorting in search results).
    /// </summary>
    public async Task<List<WingetPackageCache>> GetAllPopularPackagesAsync()
    {
        return await _dbContext.WingetPackageCache
            .Where(p => p.PopularityRank.HasValue)
            .OrderBy(p => p.PopularityRank)
            .ToListAsync();
    }

    /// <summary>
    /// Get all cached package IDs (for fast sync checks)
    /// </summary>
    public async Task<List<string>> GetAllCachedPackageIdsAsync()
    {
        return await _dbContext.WingetPackageCache
            .Select(p => p.PackageId)
            .ToListAsync();
    }

    /// <summary>
    /// Update an existing package cache entry by PackageId from a fresh manifest.
    /// Returns true if the package was found and updated.
    /// </summary>
    public async Task<bool> UpdateExistingPackageAsync(WingetManifestData manifest)
    {
        var existing = await _dbContext.WingetPackageCache
            .FirstOrDefaultAsync(p => p.PackageId == manifest.PackageId);

        if (existing is null)
            return false;

        existing.Name = manifest.Name;
        existing.Publisher = manifest.Publisher;
        existing.LatestVersion = manifest.Version;
        existing.Description = manifest.Description;
        existing.Homepage = manifest.Homepage;
        existing.License = manifest.License;
        existing.IconUrl = manifest.IconUrl;
        // Empty tags are stored as null, not "[]", so readers must treat a null TagsJson as having
        // no tags.
        existing.TagsJson = manifest.Tags.Any() ? System.Text.Json.JsonSerializer.Serialize(manifest.Tags) : null;
        
        // Installers are only overwritten when the manifest has some, so a manifest without
        // installers keeps the previously cached list.
        if (manifest.Installers.Any())
        {
            existing.InstallersJson = System.Text.Json.JsonSerializer.Serialize(manifest.Installers);
        }

        // Category is only filled in when it is still empty, so a category set earlier (for
        // example from seed data) survives updates. PopularityRank is never touched here.
        if (string.IsNullOrEmpty(existing.Category) && manifest.Tags.Any())
        {
            existing.Category = CategoryClassifier.ClassifyFromTags(manifest.Tags);
        }

        existing.LastUpdated = DateTime.UtcNow;
        existing.ExpiresAt = DateTime.UtcNow.AddDays(30);

        // The entity is already tracked from the query above, so SaveChangesAsync alone would
        // persist it. Update marks every column as modified.
        _dbContext.WingetPackageCache.Update(existing);
        await _dbContext.SaveChangesAsync();
        
        return true;
    }

    /// <summary>
    /// Add or update a single package in the cache
    /// </summary>
    public async Task UpsertPackageAsync(WingetManifestData manifest)
    {
        var existing = await _dbContext.WingetPackageCache
            .FirstOrDefaultAsync(p => p.PackageId == manifest.PackageId);

        if (existing is not null)
        {
            existing.Name = manifest.Name;
            existing.Publisher = manifest.Publisher;
            existing.LatestVersion = manifest.Version;
            existing.Description = manifest.Description;
            existing.Homepage = manifest.Homepage;
            existing.License = manifest.License;
            existing.IconUrl = manifest.IconUrl;
            existing.TagsJson = manifest.Tags.Any() ? System.Text.Json.JsonSerializer.Serialize(manifest.Tags) : null;
            
            if (manifest.Installers.Any())
            {
                existing.InstallersJson = System.Text.Json.JsonSerializer.Serialize(manifest.Installers);
            }

            // Unlike UpdateExistingPackageAsync, this overwrites rank and category with whatever
            // the manifest carries. A null rank removes the package from the popular lists, and an
            // empty category is only re-derived when tags exist.
            existing.PopularityRank = manifest.PopularityRank;
            existing.Category = manifest.Category;
            if (string.IsNullOrEmpty(existing.Category) && manifest.Tags.Any())
            {
                existing.Category = CategoryClassifier.ClassifyFromTags(manifest.Tags);
            }
            existing.LastUpdated = DateTime.UtcNow;
            existing.ExpiresAt = DateTime.UtcNow.AddDays(30);

            _dbContext.WingetPackageCache.Update(existing);
        }
        else
        {
            // Use manifest category from seed data, or classify from tags if missing
            var category = manifest.Category;
            if (string.IsNullOrEmpty(category) && manifest.Tags.Any())
            {
                category = CategoryClassifier.ClassifyFromTags(manifest.Tags);
            }
            
            var entry = new WingetPackageCache
            {
                PackageId = manifest.PackageId,
                Name = manifest.Name,
                Publisher = manifest.Publisher,
                LatestVersion = manifest.Version,
                Description = manifest.Description,
                Homepage = manifest.Homepage,
                License = manifest.License,
                IconUrl = manifest.IconUrl,
                TagsJson = manifest.Tags.Any() ? System.Text.Json.JsonSerializer.Serialize(manifest.Tags) : null,
                InstallersJson = manifest.Installers.Any() ? System.Text.Json.JsonSerializer.Serialize(manifest.Installers) : null,
                PopularityRank = manifest.PopularityRank,
                Category = category,
                CreatedAt = DateTime.UtcNow,
                LastUpdated = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddDays(30)
            };

            await _dbContext.WingetPackageCache.AddAsync(entry);
        }

        // A single save covers both branches. Two callers inserting the same new PackageId at once
        // can both reach the add path.
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Import packages from seed data (used when cache is empty)
    /// </summary>
    public async Task<int> ImportSeedDataAsync(List<WingetManifestData> packages)
    {
        _logger.LogInformation("Importing {Count} packages from seed data...", packages.Count);

        // Every entry is added as new without checking existing rows. This assumes an empty cache
        // (see IsCacheEmptyAsync). Any duplicate PackageId already stored will make
        // SaveChangesAsync fail and add nothing.
        var entities = packages.Select(SeedToEntity).ToList();

        await _dbContext.WingetPackageCache.AddRangeAsync(entities);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Successfully imported {Count} packages", entities.Count);
        return entities.Count;
    }

    /// <summary>
    /// Restore only the seed packages that are missing from the cache,
    /// preserving the entries that are already cached.
    /// </summary>
    public async Task<int> RestoreMissingSeedPackagesAsync(List<WingetManifestData> seedPackages)
    {
        // The seed IDs are sent as a list so the database can filter them with an IN clause. Only
        // the matching IDs come back, not the whole table.
        var seedIds = seedPackages.Select(p => p.PackageId).ToList();
        
        var existingIds = await _dbContext.WingetPackageCache
            .Where(c => seedIds.Contains(c.PackageId))
            .Select(c => c.PackageId)
            .ToListAsync();
        
        // A seed list that repeats a PackageId would add that ID twice in this batch, and the save
        // could then fail.
        var missingPackages = seedPackages
            .Where(p => !existingIds.Contains(p.PackageId))
            .ToList();

        if (!missingPackages.Any())
            return 0;

        _logger.LogInformation("Restoring {Count} missing seed packages to cache...", missingPackages.Count);

        var entities = missingPackages.Select(SeedToEntity).ToList();

        await _dbContext.WingetPackageCache.AddRangeAsync(entities);
        await _dbContext.SaveChangesAsync();

        // Only the first 20 IDs are logged to keep the message short, while the count covers all
        // restored packages.
        _logger.LogInformation("Restored {Count} missing seed packages: {PackageIds}", 
            missingPackages.Count, string.Join(", ", missingPackages.Select(p => p.PackageId).Take(20)));
        return missingPackages.Count;
    }

    /// <summary>
    /// Convert a WingetManifestData from seed JSON to a cache entity.
    /// </summary>
    private static WingetPackageCache SeedToEntity(WingetManifestData p)
    {
        // Unlike the upsert path, Category is copied as is and never classified from tags, so seed
        // entries without a category stay uncategorised.
        return new WingetPackageCache
        {
            PackageId = p.PackageId,
            Name = p.Name,
            Publisher = p.Publisher,
            LatestVersion = p.Version,
            Description = p.Description,
            Homepage = p.Homepage,
            License = p.License,
            IconUrl = p.IconUrl,
            TagsJson = p.Tags.Any() ? System.Text.Json.JsonSerializer.Serialize(p.Tags) : null,
            InstallersJson = p.Installers.Any() ? System.Text.Json.JsonSerializer.Serialize(p.Installers) : null,
            PopularityRank = p.PopularityRank,
            Category = p.Category,
            CreatedAt = DateTime.UtcNow,
            LastUpdated = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddDays(30)
        };
    }

    /// <summary>
    /// Clear the entire cache (for full resync)
    /// </summary>
    public async Task<int> ClearAllCacheAsync()
    {
        // Every row is loaded and tracked before removal, so memory use grows with the size of the
        // cache. An empty cache skips the save and returns 0.
        var all = await _dbContext.WingetPackageCache.ToListAsync();
        var count = all.Count;
        
        if (count > 0)
        {
            _dbContext.WingetPackageCache.RemoveRange(all);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Cleared all {Count} cached packages", count);
        }

        return count;
    }

    /// <summary>
    /// Delete expired cache entries
    /// </summary>
    public async Task<int> CleanExpiredEntriesAsync()
    {
        // ExpiresAt is set thirty days ahead on every write, so an entry written on day 0 expires
        // on day 30 and is removed on the first run after that.
        var expiredDate = DateTime.UtcNow;
        
        var expired = await _dbContext.WingetPackageCache
            .Where(p => p.ExpiresAt < expiredDate)
            .ToListAsync();

        if (expired.Any())
        {
            _dbContext.WingetPackageCache.RemoveRange(expired);
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Deleted {Count} expired cache entries", expired.Count);
        }

        return expired.Count;
    }

    /// <summary>
    /// Get packages that need updating (older than maxAge)
    /// </summary>
    public async Task<List<string>> GetStalePackageIdsAsync(TimeSpan maxAge)
    {
        // maxAge is subtracted from now. A maxAge of 7 days lists entries not refreshed in the
        // past week. A zero maxAge lists every entry written before this call.
        var staleDate = DateTime.UtcNow - maxAge;
        
        return await _dbContext.WingetPackageCache
            .Where(p => p.LastUpdated < staleDate)
            .Select(p => p.PackageId)
            .ToListAsync();
    }

    /// <summary>
    /// Get statistics about the cache sync status
    /// </summary>
    public async Task<WingetCacheSyncStats> GetSyncStatsAsync()
    {
        var cachedCount = await _dbContext.WingetPackageCache.CountAsync();
        // Assumes LastUpdated is a non-nullable DateTime: on an empty table FirstOrDefaultAsync
        // yields DateTime.MinValue rather than null, so LastSyncDate is only null when it is never
        // set here.
        var lastSyncDate = await _dbContext.WingetPackageCache
            .OrderByDescending(p => p.LastUpdated)
            .Select(p => p.LastUpdated)
            .FirstOrDefaultAsync();

        return new WingetCacheSyncStats
        {
            CachedPackages = cachedCount,
            LastSyncDate = lastSyncDate,
            IsEmpty = cachedCount == 0
        };
    }
}

/// <summary>
/// Statistics about the sync status
/// </summary>
public class WingetCacheSyncStats
{
    public int CachedPackages { get; set; }
    public DateTime? LastSyncDate { get; set; }
    public bool IsEmpty { get; set; }
}
