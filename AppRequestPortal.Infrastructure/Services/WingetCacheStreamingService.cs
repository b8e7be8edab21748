using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Core.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Background service that continuously streams WinGet packages to cache
/// Uses batching and throttling to respect GitHub rate limits
/// </summary>
public class WingetCacheStreamingService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<WingetCacheStreamingService> _logger;
    private const int BATCH_SIZE = 100;             // Process 100 packages per batch
    private const int DELAY_BETWEEN_BATCHES_MINUTES = 10; // Wait 10 min between batches = 6/hour
    private const int STARTUP_DELAY_MINUTES = 5;    // Wait 5 min after startup before syncing
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private bool _isStreaming = false;
    private int _totalPackages = 0;
    private int _processedPackages = 0;

    public WingetCacheStreamingService(
        IServiceProvider serviceProvider,
        ILogger<WingetCacheStreamingService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Check if initial streaming is in progress
    /// </summary>
    public bool IsStreaming => _isStreaming;

    /// <summary>
    /// Total packages expected to process
    /// </summary>
    public int TotalPackages => _totalPackages;

    /// <summary>
    /// Packages processed so far
    /// </summary>
    public int ProcessedPackages => _processedPackages;

    /// <summary>
    /// Progress percentage (0-100)
    /// </summary>
    public int Progress => _totalPackages > 0 ? (int)((_processedPackages / (double)_totalPackages) * 100) : 0;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("WinGet Cache Streaming Service starting...");

        // Initial delay to let the app fully start up
        await Task.Delay(TimeSpan.FromMinutes(STARTUP_DELAY_MINUTES), stoppingToken);

        // Perform initial sync on startup (in background)
        try
        {
            // A failure in the startup sync is logged and swallowed so that the daily loop still
            // starts.
            await PerformInitialSyncAsync(stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during initial WinGet cache sync");
        }

        // Continue with periodic sync every 24 hours
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The wait comes before each refresh, so the first daily refresh happens 24 hours
                // after the startup sync. Cancelling during the wait throws into the catch below,
                // and the loop condition then ends the loop.
                await Task.Delay(TimeSpan.FromHours(24), stoppingToken);
                
                _logger.LogInformation("Starting daily WinGet cache refresh...");
                await PerformIncrementalSyncAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during daily WinGet cache refresh");
            }
        }

        _logger.LogInformation("WinGet Cache Streaming Service stopping...");
    }

    private async Task PerformInitialSyncAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Triggering immediate cache refresh from GitHub on startup...");
        
        // ALWAYS do incremental refresh on startup to get latest versions from GitHub
        await PerformIncrementalSyncAsync(cancellationToken);
    }

    private async Task PerformIncrementalSyncAsync(CancellationToken cancellationToken)
    {
        // The cache, GitHub, icon and settings services are resolved from a fresh scope for each
        // run. A singleton background service should not hold scoped services directly.
        using var scope = _serviceProvider.CreateScope();
        var cacheService = scope.ServiceProvider.GetRequiredService<WingetCacheService>();
        var githubService = scope.ServiceProvider.GetRequiredService<GitHubWingetService>();
        var iconService = scope.ServiceProvider.GetRequiredService<IconResolutionService>();
        var portalSettingsService = scope.ServiceProvider.GetRequiredService<IPortalSettingsService>();

        // Settings are read again on every run, so changes to the repository URL or token apply to
        // the next sync.
        var settings = await portalSettingsService.GetSettingsAsync();

        // Setup GitHub service with auth token
        githubService.SetRepository(settings.WingetRepoUrl);
        githubService.SetAuthToken(settings.GitHubPersonalAccessToken);

        // Only one sync runs at a time: a manual trigger or daily refresh that finds another run
        // holding the lock returns at once. The flag is set before the cache is read and is
        // cleared, with the lock released, in the finally block. An early return or an exception
        // therefore never leaves either held.
        if (!_syncLock.Wait(0))
        {
            _logger.LogWarning("Sync already in progress. Skipping this run.");
            return;
        }
        _isStreaming = true;
        
        try
        {
            // Get all cached packages (seeded + searched) that need refreshing
            var cachedPackageIds = await GetAllCachedPackageIdsAsync(cacheService);
            
            if (!cachedPackageIds.Any())
            {
                _logger.LogInformation("No packages found in cache. Ensure seed file is imported or packages are searched. Skipping incremental sync.");
                return;
            }

            _logger.LogInformation("Refreshing {Count} cached packages (seeded + searched)...", cachedPackageIds.Count);

            var tree = await githubService.GetRepositoryTreeAsync(null, cancellationToken);
            // Only manifests whose id is in the cached id list are kept, so packages that were
            // never cached are not added here. The match uses List.Contains, which compares ids
            // exactly and is case-sensitive.
            var latestManifests = githubService.GetLatestPackageManifests(tree)
                .Where(p => cachedPackageIds.Contains(p.PackageId))
                .ToList();
            
            if (!latestManifests.Any())
            {
                _logger.LogWarning("None of the {Count} cached packages were found in GitHub repository. Check WinGet repository URL setting.", cachedPackageIds.Count);
                return;
            }

            // The counters are reset only once the matching manifests are known. If the run stops
            // early because nothing matched, the last run's totals are still reported.
            _totalPackages = latestManifests.Count;
            _processedPackages = 0;

            _logger.LogInformation("Found {Count}/{Total} cached packages in repository. Starting refresh...", 
                latestManifests.Count, cachedPackageIds.Count);

            int batchNumber = 0;
            // Batches run one after another with a fixed pause between them. With 100 per batch
            // and 10 minutes between batches, 1,000 matched packages take 10 batches and roughly
            // 90 minutes, plus fetch time.
            foreach (var batch in latestManifests.Chunk(BATCH_SIZE))
            {
                batchNumber++;
                
                await ProcessBatchAsync(batch, githubService, cacheService, iconService, batchNumber, cancellationToken);
                
                _processedPackages += batch.Length;
                _logger.LogInformation("Batch {Batch} complete. Progress: {Processed}/{Total} cached packages refreshed", batchNumber, _processedPackages, _totalPackages);

                // Wait between batches; none follows the last one, so the run ends (and a manual
                // sync can start) as soon as it is done.
                if (_processedPackages < _totalPackages && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromMinutes(DELAY_BETWEEN_BATCHES_MINUTES), cancellationToken);
                }
            }

            _logger.LogInformation("Incremental sync complete! Refreshed {Count} cached packages (seeded + searched).", _processedPackages);

            // Clean expired entries
            var deleted = await cacheService.CleanExpiredEntriesAsync();
            if (deleted > 0)
            {
                _logger.LogInformation("Deleted {Count} expired packages from cache", deleted);
            }
        }
        finally
        {
            _isStreaming = false;
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Get all cached package IDs (seeded + searched) to know what needs refreshing
    /// </summary>
    private async Task<List<string>> GetAllCachedPackageIdsAsync(WingetCacheService cacheService)
    {
        // Get ALL cached package IDs, not just the top N
        return await cacheService.GetAllCachedPackageIdsAsync();
    }

    private async Task ProcessBatchAsync(
        PackageManifestInfo[] batch,
        GitHubWingetService githubService,
        WingetCacheService cacheService,
        IconResolutionService iconService,
        int batchNumber,
        CancellationToken cancellationToken)
    {
        var successCount = 0;
        var failCount = 0;
        var skippedCount = 0;

        // Packages in a batch are fetched one at a time. A failure on one package is counted and
        // logged, and the batch moves on to the next package.
        foreach (var packageInfo in batch)
        {
            try
            {
                // A null manifest counts as a failure, with no log entry.
                var manifest = await githubService.FetchPackageManifestAsync(packageInfo, cancellationToken);
                if (manifest != null)
                {
                    // Resolve icon if not available
                    if (string.IsNullOrEmpty(manifest.IconUrl))
                    {
                        manifest.IconUrl = await iconService.ResolveIconUrlAsync(manifest.Homepage, manifest.Publisher);
                    }

                    // CRITICAL: Only update packages that already exist in cache
                    var updated = await cacheService.UpdateExistingPackageAsync(manifest);
                    if (updated)
                    {
                        successCount++;
                    }
                    else
                    {
                        _logger.LogWarning("Package {PackageId} was in cache list but not found during update. Skipping.", packageInfo.PackageId);
                        skippedCount++;
                    }
                }
                else
                {
                    failCount++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch/cache package {PackageId}", packageInfo.PackageId);
                failCount++;
            }
        }

        _logger.LogDebug("Batch {Batch}: {Success} updated, {Failed} failed, {Skipped} skipped (not in cache)", 
            batchNumber, successCount, failCount, skippedCount);
    }

    /// <summary>
    /// Trigger manual sync from admin panel
    /// </summary>
    public async Task TriggerManualSyncAsync()
    {
        // Two triggers that arrive close together can both get past this check; the lock inside
        // the sync then lets only one of them run.
        if (_isStreaming)
        {
            _logger.LogWarning("Sync already in progress. Ignoring manual trigger.");
            return;
        }

        _logger.LogInformation("Manual sync triggered by administrator");
        
        // Run in background
        _ = Task.Run(async () => 
        {
            try
            {
                await PerformIncrementalSyncAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during manual sync");
            }
        });
    }
}
