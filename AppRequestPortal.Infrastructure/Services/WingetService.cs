/*
 * Resolves WinGet package searches and lookups through three layers: a five-minute in-memory
 * cache, the database-backed package cache in WingetCacheService, and live reads from the GitHub
 * manifest repository through GitHubWingetService. Search and single-package lookup check memory
 * first, then the database cache, and go to GitHub only when those give nothing usable or a live
 * search is forced. Manifests fetched from GitHub are upserted into the database cache so later
 * calls can find them there. Cache rows and manifests are both mapped to WingetPackage, and search
 * and popular results are pruned to installers whose base type is in a fixed supported set.
 * ConfigureServicesAsync runs before each GitHub call here, so the repository and token always
 * come from the current portal settings.
 */
using System.Text.Json;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

public class WingetService : IWingetService
{
    /// <summary>
    /// Database cache of package rows. Search, lookup and the popular listing read from it, and it
    /// is written by upsert after GitHub manifest fetches.
    /// </summary>
    private readonly WingetCacheService _cacheService;
    /// <summary>
    /// GitHub client whose repository and token are set by ConfigureServicesAsync just before use,
    /// so they follow the settings returned at call time.
    /// </summary>
    private readonly GitHubWingetService _githubService;
    /// <summary>
    /// Holds whole search results under "search_..." keys, single packages under "package_..." keys
    /// and the filtered popular list under one fixed key.
    /// </summary>
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<WingetService> _logger;
    private readonly IPortalSettingsService _settingsService;
    /// <summary>
    /// Absolute lifetime of every memory entry set in this class. A package upserted to the
    /// database meanwhile stays out of an already cached search result until the entry lapses.
    /// </summary>
    private static readonly TimeSpan MemoryCacheDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Installer types natively supported by the packaging pipeline.
    /// Packages whose ONLY installer types are outside this set are hidden entirely.
    /// </summary>
    private static readonly HashSet<string> SupportedInstallerTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "msi", "wix", "inno", "nullsoft", "nsis", "burn", "zip"
    };

    /// <summary>
    /// Strips parameterised #UpgradeCode suffix from a WinGet installer type.
    /// e.g. "wix#{CD5470F7}" → "wix".
    /// </summary>
    private static string GetBaseInstallerType(string installerType)
    {
        // Only the part before the first '#' counts as the type, and it is trimmed. Example:
        // "msi#x" has '#' at index 3, giving "msi"; " exe " has no '#' and trims to "exe".
        var hashIdx = installerType.IndexOf('#');
        return hashIdx == -1 ? installerType.Trim() : installerType[..hashIdx].Trim();
    }

    /// <summary>
    /// The constructor only stores dependencies. No settings are read here, so the GitHub client is
    /// unconfigured until ConfigureServicesAsync first runs.
    /// </summary>
    public WingetService(
        WingetCacheService cacheService,
        GitHubWingetService githubService,
        IMemoryCache memoryCache,
        ILogger<WingetService> logger,
        IPortalSettingsService settingsService)
    {
        _cacheService = cacheService;
        _githubService = githubService;
        _memoryCache = memoryCache;
        _logger = logger;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Reads portal settings on every call and pushes the repository URL and token into the GitHub
    /// client. Callers await it before any GitHub request.
    /// </summary>
    private async Task ConfigureServicesAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        _githubService.SetRepository(settings.WingetRepoUrl);
        _githubService.SetAuthToken(settings.GitHubPersonalAccessToken);
        // Only whether a token exists is logged, never its value.
        var hasToken = !string.IsNullOrEmpty(settings.GitHubPersonalAccessToken);
        _logger.LogInformation("GitHub auth configured: HasToken={HasToken}", hasToken);
    }

    /// <summary>
    /// Steps in order: memory cache, then an exact-ID path for dotted queries, then a cached
    /// full-text search, then a GitHub search merged with the cached hits. The skip and take values
    /// page whichever result set wins.
    /// </summary>
    public async Task<WingetSearchResult> SearchPackagesAsync(string query, int skip = 0, int take = 30, bool forceLive = false)
    {
        // The key holds every argument, so each page and each forceLive mode is cached apart.
        // Example: query "7zip", skip 30, take 30 and no force gives "search_7zip_30_30_False".
        var cacheKey = $"search_{query}_{skip}_{take}_{forceLive}";

        // Check memory cache first
        if (_memoryCache.TryGetValue(cacheKey, out WingetSearchResult? cachedResult) && cachedResult != null)
        {
            _logger.LogDebug("Returning memory-cached search results for: {Query}", query);
            return cachedResult;
        }

        try
        {
            _logger.LogInformation("Searching for packages: {Query} (forceLive={ForceLive})", query, forceLive);

            // If query looks like a WinGet package ID (contains '.'), try exact ID lookup first.
            // This prevents e.g. "Microsoft.VisualStudio.2022.Enterprise" showing 15 unrelated results
            // instead of the single exact package when it's already fully cached.
            if (query.Contains('.'))
            {
                _logger.LogInformation("Query contains dot — trying exact package ID lookup: {PackageId}", query);
                // The whole query string is treated as a package ID for this lookup.
                var exactCached = await _cacheService.GetCachedPackageAsync(query);
                if (exactCached != null)
                {
                    var exactPackage = MapCacheToWingetPackage(exactCached);
                    // A cached package with no supported installers does not end the search here.
                    // Control moves on to the GitHub lookup by the same ID.
                    if (FilterToSupportedInstallers(exactPackage))
                    {
                        _logger.LogInformation("Found exact package ID in cache: {PackageId}", query);
                        var exactResult = new WingetSearchResult
                        {
                            Packages = new List<WingetPackage> { exactPackage },
                            TotalCount = 1,
                            HasMore = false,
                            CacheOnly = false
                        };
                        _memoryCache.Set(cacheKey, exactResult, MemoryCacheDuration);
                        return exactResult;
                    }
                }

                // Not in cache with supported installers — try live GitHub fetch by exact ID
                await ConfigureServicesAsync();
                // Resolves where the manifest for this ID lives, then FetchPackageManifestAsync
                // loads its full contents.
                var manifestInfo = await _githubService.FetchPackageByIdAsync(query);
                if (manifestInfo != null)
                {
                    var manifest = await _githubService.FetchPackageManifestAsync(manifestInfo);
                    if (manifest != null)
                    {
                        try { await _cacheService.UpsertPackageAsync(manifest); } catch { }
                        var pkg = MapManifestToWingetPackage(manifest);
                        if (FilterToSupportedInstallers(pkg))
                        {
                            _logger.LogInformation("Found exact package ID from GitHub: {PackageId}", query);
                            var exactResult = new WingetSearchResult
                            {
                                Packages = new List<WingetPackage> { pkg },
                                TotalCount = 1,
                                HasMore = false,
                                CacheOnly = false
                            };
                            _memoryCache.Set(cacheKey, exactResult, MemoryCacheDuration);
                            return exactResult;
                        }
                    }
                }

                // The same dotted query is now used as free text for the general search below.
                _logger.LogInformation("No exact match for package ID: {PackageId}. Falling through to search.", query);
            }

            // First: search cache for locally-matched results (filtered to supported installers)
            // Fetch the full match set once to avoid per-page DB hits when combining with GitHub results
            var cachedRaw = await _cacheService.SearchCacheAllAsync(query, maxResults: 200);
            // At most 200 cache rows are mapped and filtered. TotalCount in cache-only mode
            // therefore counts only the survivors of those 200.
            var allFiltered = cachedRaw
                .Select(MapCacheToWingetPackage)
                .Where(FilterToSupportedInstallers)
                .ToList();

            // GitHub is skipped only when cached hits exist and forceLive is false. Zero hits or a
            // forced live search both go on to GitHub.
            if (!forceLive && allFiltered.Count > 0)
            {
                // Found results in cache/memory, return it properly sorted and paginated
                var cacheTotal = allFiltered.Count;
                // Example: with 45 filtered hits, skip 30 and take 30, the page has 15 items and
                // HasMore is false because 60 is not less than 45.
                var pageItems = allFiltered.Skip(skip).Take(take).ToList();
                _logger.LogInformation("Found {Count} packages in cache for: {Query}", cacheTotal, query);

                // CacheOnly is true only on this return path. Exact-ID results and merged results
                // set it false.
                var cacheResult = new WingetSearchResult
                {
                    Packages   = pageItems,
                    TotalCount = cacheTotal,
                    HasMore    = skip + take < cacheTotal,
                    CacheOnly  = true
                };
                _memoryCache.Set(cacheKey, cacheResult, MemoryCacheDuration);
                return cacheResult;
            }

            // If no cache results, or we need to deep search, search GitHub directly
            _logger.LogInformation("Deep search requested for '{Query}'. Searching GitHub...", query);
            await ConfigureServicesAsync();
            
            // The GitHub limit is at least 30 and does not grow with skip. Example: take 10 gives
            // a limit of 30; take 50 gives 50.
            var livePackages = await SearchGitHubDirectlyAsync(query, Math.Max(take, 30));
            
            // Cache the new results as we find them
            foreach (var manifest in livePackages)
            {
                // Each upsert is guarded alone, so one failing package does not stop caching the
                // rest or end the search.
                try
                {
                    await _cacheService.UpsertPackageAsync(manifest);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to cache package {PackageId}", manifest.PackageId);
                }
            }

            // Combine cached and live results, de-duplicate by Id, then filter to supported installer types
            var allPackages = allFiltered
                .Concat(livePackages.Select(MapManifestToWingetPackage))
                .Where(FilterToSupportedInstallers)
                .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Cached packages come first in the Concat, so when an ID is in both sets, g.First()
            // keeps the cached copy. Example: cache A,B plus GitHub B,C gives A, B from cache,
            // then C, for a TotalCount of 3.
            var result = new WingetSearchResult
            {
                Packages = allPackages.Skip(skip).Take(take).ToList(),
                TotalCount = allPackages.Count,
                HasMore = skip + take < allPackages.Count,
                CacheOnly = false
            };

            _memoryCache.Set(cacheKey, result, MemoryCacheDuration);
            _logger.LogInformation("Search complete: {CacheCount} from cache, {LiveCount} from GitHub, {TotalCount} combined",
                allFiltered.Count, livePackages.Count, allPackages.Count);

            return result;
        }
        catch (Exception ex)
        {
            // Errors are logged and rethrown. A failed search stores nothing in memory, so the
            // next call retries in full.
            _logger.LogError(ex, "Error searching for packages: {Query}", query);
            throw;
        }
    }

    /// <summary>
    /// Lookup order is memory, then database, then a direct GitHub manifest lookup, then a scan of
    /// the whole repository tree. Unlike search, the result here is not filtered by installer type.
    /// </summary>
    public async Task<WingetPackage?> GetPackageAsync(string packageId, bool bypassCache = false)
    {
        // The key ignores bypassCache, so a bypassing call still refreshes this entry for later
        // normal calls.
        var cacheKey = $"package_{packageId}";

        // Check memory cache unless bypass requested
        if (!bypassCache && _memoryCache.TryGetValue(cacheKey, out WingetPackage? cachedPackage) && cachedPackage != null)
        {
            _logger.LogDebug("Returning memory-cached package: {PackageId}", packageId);
            return cachedPackage;
        }

        try
        {
            _logger.LogInformation("Fetching package: {PackageId}{BypassNote}", packageId, bypassCache ? " (bypassing cache)" : "");

            // Check database cache first unless bypass requested
            if (!bypassCache)
            {
                // A database hit is returned without contacting GitHub, even if its version is
                // stale.
                var cached = await _cacheService.GetCachedPackageAsync(packageId);
                if (cached != null)
                {
                    var package = MapCacheToWingetPackage(cached);
                    _memoryCache.Set(cacheKey, package, MemoryCacheDuration);
                    return package;
                }
            }

            // Fetch from GitHub
            _logger.LogInformation("Fetching {PackageId} from GitHub...", packageId);
            await ConfigureServicesAsync();

            // Free-text Code Search can miss packages even when they are present in the repo,
            // so exact manifest resolution must not depend on it.
            var manifestInfo = await _githubService.GetLatestPackageManifestInfoAsync(packageId);

            if (manifestInfo == null)
            {
                _logger.LogInformation("Direct lookup did not resolve {PackageId}; falling back to tree search", packageId);
                // Lists the latest manifest of each package in the repository tree and takes the
                // first whose ID matches, ignoring case.
                var tree = await _githubService.GetRepositoryTreeAsync();
                manifestInfo = _githubService.GetLatestPackageManifests(tree)
                    .FirstOrDefault(m => m.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase));
            }

            if (manifestInfo == null)
            {
                _logger.LogWarning("Package {PackageId} not found in repository", packageId);
                // No memory entry is written for a miss, so each later call for the same ID
                // repeats the GitHub lookups.
                return null;
            }

            var manifest = await _githubService.FetchPackageManifestAsync(manifestInfo);
            if (manifest == null)
            {
                // A manifest that cannot be loaded returns null without touching either cache.
                return null;
            }

            // Cache it
            await _cacheService.UpsertPackageAsync(manifest);

            // Return as WingetPackage
            var pkg = MapManifestToWingetPackage(manifest);
            // The memory entry is set only after the database upsert succeeds. If the upsert
            // throws, neither cache changes and the error is rethrown.
            _memoryCache.Set(cacheKey, pkg, MemoryCacheDuration);
            return pkg;
        }
        catch (Exception ex)
        {
            // Logged and rethrown, so callers see GitHub and database failures.
            _logger.LogError(ex, "Error fetching package: {PackageId}", packageId);
            throw;
        }
    }

    /// <summary>
    /// Reads only the database cache and never calls GitHub. Every page is cut from one filtered
    /// list, so TotalCount and HasMore agree across pages.
    /// </summary>
    public async Task<WingetSearchResult> GetPopularPackagesAsync(int skip = 0, int take = 24)
    {
        try
        {
            _logger.LogDebug("Fetching popular packages from cache (skip={Skip}, take={Take})", skip, take);

            // Fetch + filter once — required so TotalCount and HasMore match what the UI displays
            const string filteredKey = "popular_filtered";
            // The filtered list is shared by every skip and take pair under one key, so only the
            // first call in each five-minute window hits the database.
            if (!_memoryCache.TryGetValue(filteredKey, out List<WingetPackage>? allFiltered) || allFiltered == null)
            {
                var allCached = await _cacheService.GetAllPopularPackagesAsync();
                allFiltered = allCached
                    .Select(MapCacheToWingetPackage)
                    .Where(FilterToSupportedInstallers)
                    .ToList();
                _memoryCache.Set(filteredKey, allFiltered, MemoryCacheDuration);
            }

            var total = allFiltered.Count;
            // Example: 50 filtered packages with skip 48 and take 24 give 2 items, and HasMore is
            // false because 72 is not less than 50.
            var page = allFiltered.Skip(skip).Take(take).ToList();

            return new WingetSearchResult
            {
                Packages   = page,
                TotalCount = total,
                HasMore    = skip + take < total
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching popular packages");
            throw;
        }
    }

    public async Task<PublishToIntuneResult> PublishToIntuneAsync(PublishToIntuneRequest request)
    {
        // This is now handled by the Win32AppService
        // Kept for backward compatibility with IWingetService interface
        _logger.LogInformation("Publish request for {PackageId} will be handled by packaging service", request.PackageId);
        
        throw new NotImplementedException("Publishing is handled by Win32AppService. Use the packaging queue API instead.");
    }

    public async Task<List<AppsAndFeaturesEntry>> GetAppsAndFeaturesEntriesAsync(string packageId, string? version = null)
    {
        try
        {
            _logger.LogInformation("Fetching AppsAndFeaturesEntries for {PackageId}", packageId);
            
            // Fetch manifest from GitHub
            await ConfigureServicesAsync();
            var tree = await _githubService.GetRepositoryTreeAsync();
            var manifestInfo = _githubService.GetLatestPackageManifests(tree)
                .FirstOrDefault(m => m.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase));
            
            if (manifestInfo == null)
            {
                _logger.LogWarning("Package {PackageId} not found", packageId);
                return new List<AppsAndFeaturesEntry>();
            }

            var manifest = await _githubService.FetchPackageManifestAsync(manifestInfo);
            if (manifest == null)
            {
                return new List<AppsAndFeaturesEntry>();
            }

            _logger.LogInformation("AppsAndFeaturesEntries parsing not yet implemented");
            return new List<AppsAndFeaturesEntry>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching AppsAndFeaturesEntries for {PackageId}", packageId);
            return new List<AppsAndFeaturesEntry>();
        }
    }

    /// <summary>
    /// Search GitHub directly for packages using the Code Search API.
    /// Falls back to Trees API substring match if Code Search returns nothing.
    /// </summary>
    private async Task<List<WingetManifestData>> SearchGitHubDirectlyAsync(string query, int limit)
    {
        try
        {
            // Code Search runs first and is capped at the given limit.
            var manifestInfos = await _githubService.SearchPackageManifestsAsync(query, limit);

            // Fallback: if Code Search returns nothing, try Trees API substring match
            if (manifestInfos.Count == 0)
            {
                _logger.LogInformation("Code Search returned no results, falling back to tree API for: {Query}", query);
                var tree = await _githubService.GetRepositoryTreeAsync();
                var allPackages = _githubService.GetLatestPackageManifests(tree);
                // Lowercasing both sides gives a case-insensitive substring match. Example: query
                // "Zip" becomes "zip" and matches an ID such as "7zip.7zip".
                var queryLower = query.ToLower();
                manifestInfos = allPackages
                    .Where(m => m.PackageId.ToLower().Contains(queryLower) ||
                               m.Publisher.ToLower().Contains(queryLower) ||
                               m.PackageName.ToLower().Contains(queryLower))
                    .Take(limit)
                    .ToList();
            }

            // Fetch full manifest data for each result
            var results = new List<WingetManifestData>();
            // Manifests are fetched one after another. Any that come back null are dropped, so the
            // result can be shorter than the list of matches.
            foreach (var mi in manifestInfos)
            {
                var full = await _githubService.FetchPackageManifestAsync(mi);
                if (full != null) results.Add(full);
            }
            return results;
        }
        catch (Exception ex)
        {
            // Any failure yields an empty list. The caller then returns only its cached hits, with
            // CacheOnly false.
            _logger.LogError(ex, "Error searching GitHub directly");
            return new List<WingetManifestData>();
        }
    }

    /// <summary>
    /// Returns true if the package has at least one installer with a supported installer type.
    /// Mutates the Installers list to remove unsupported types from the returned package.
    /// </summary>
    private bool FilterToSupportedInstallers(WingetPackage package)
    {
        // The installer list is replaced in place, so packages passed through this Where clause
        // keep only supported installers. The count taken before filtering separates the two log
        // cases. Example: [msix, msi] becomes [msi] and returns true; [msix] becomes empty, logs
        // the first message and returns false; [] logs the second message.
        var before = package.Installers.Count;
        package.Installers = package.Installers
            .Where(i => SupportedInstallerTypes.Contains(GetBaseInstallerType(i.InstallerType)))
            .ToList();

        if (package.Installers.Count == 0 && before > 0)
        {
            _logger.LogDebug(
                "Filtered out {PackageId}: {OriginalCount} installers, none with supported types",
                package.Id, before);
        }
        else if (package.Installers.Count == 0)
        {
            _logger.LogDebug("Filtered out {PackageId}: no installer data in cache", package.Id);
        }

        return package.Installers.Count > 0;
    }

    private static WingetPackage MapCacheToWingetPackage(WingetPackageCache cache)
    {
        // An empty or null column gives an empty list, and JSON "null" deserializes to null, which
        // ?? also turns into an empty list. Malformed JSON throws JsonException, which reaches the
        // calling method's catch block.
        var tags = string.IsNullOrEmpty(cache.TagsJson)
            ? new List<string>()
            : JsonSerializer.Deserialize<List<string>>(cache.TagsJson) ?? new List<string>();

        var installersData = string.IsNullOrEmpty(cache.InstallersJson)
            ? new List<WingetInstallerData>()
            : JsonSerializer.Deserialize<List<WingetInstallerData>>(cache.InstallersJson)
                ?? new List<WingetInstallerData>();

        // A null InstallerUrl becomes an empty string. The other fields are copied as they are.
        var installers = installersData.Select(i => new WingetInstaller
        {
            Architecture = i.Architecture,
            InstallerType = i.InstallerType,
            InstallerUrl = i.InstallerUrl ?? string.Empty,
            SilentSwitch = i.SilentSwitch,
            NestedInstallerType = i.NestedInstallerType
        }).ToList();

        return new WingetPackage
        {
            Id = cache.PackageId,
            Name = cache.Name,
            Publisher = cache.Publisher,
            Version = cache.LatestVersion,
            Description = cache.Description,
            IconUrl = cache.IconUrl,
            Homepage = cache.Homepage,
            License = cache.License,
            Tags = tags,
            Installers = installers
        };
    }

    private static WingetPackage MapManifestToWingetPackage(WingetManifestData manifest)
    {
        // Same installer mapping as for cache rows, but it reads the manifest's typed installer
        // list directly instead of parsing JSON.
        var installers = manifest.Installers.Select(i => new WingetInstaller
        {
            Architecture = i.Architecture,
            InstallerType = i.InstallerType,
            InstallerUrl = i.InstallerUrl ?? string.Empty,
            SilentSwitch = i.SilentSwitch,
            NestedInstallerType = i.NestedInstallerType
        }).ToList();

        return new WingetPackage
        {
            Id = manifest.PackageId,
            Name = manifest.Name,
            Publisher = manifest.Publisher,
            Version = manifest.Version,
            Description = manifest.Description,
            IconUrl = manifest.IconUrl,
            Homepage = manifest.Homepage,
            License = manifest.License,
            Tags = manifest.Tags,
            Installers = installers
        };
    }
}
