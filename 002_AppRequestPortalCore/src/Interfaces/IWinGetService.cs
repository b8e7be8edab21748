using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Service interface for interacting with the winget community repository
/// </summary>
public interface IWingetService
{
    /// <summary>
    /// Searches for packages in the winget repository
    /// </summary>
    /// <param name="query">Search query</param>
    /// <param name="skip">Number of results to skip</param>
    /// <param name="take">Number of results to return</param>
    Task<WingetSearchResult> SearchPackagesAsync(string query, int skip = 0, int take = 30, bool forceLive = false);

    /// <summary>
    /// Gets details for a specific package
    /// </summary>
    /// <param name="packageId">Package identifier</param>
    Task<WingetPackage?> GetPackageAsync(string packageId, bool bypassCache = false);

    /// <summary>
    /// Gets popular/featured packages
    /// </summary>
    Task<WingetSearchResult> GetPopularPackagesAsync(int skip = 0, int take = 24);

    /// <summary>
    /// Publishes a winget package to Intune as a Win32 app
    /// </summary>
    Task<PublishToIntuneResult> PublishToIntuneAsync(PublishToIntuneRequest request);

    /// <summary>
    /// Fetches Apps and Features entries for a WinGet package.
    /// </summary>
    /// <param name="packageId">WinGet package identifier e.g. Adobe.Acrobat.Reader.64-bit</param>
    /// <param name="version">Specific version to check (uses latest if null)</param>
    Task<List<AppsAndFeaturesEntry>> GetAppsAndFeaturesEntriesAsync(string packageId, string? version = null);
}
