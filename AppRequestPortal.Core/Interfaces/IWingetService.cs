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

public class WingetSearchResult
{
    public List<WingetPackage> Packages { get; set; } = new();
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
    /// <summary>
    /// True when the results came from the cache alone, without asking the repository.
    /// </summary>
    public bool CacheOnly { get; set; }
}

public class WingetPackage
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string? Version { get; set; }
    public string? Description { get; set; }
    public string? IconUrl { get; set; }
    public string? Homepage { get; set; }
    public string? License { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<WingetInstaller> Installers { get; set; } = new();
}

public class WingetInstaller
{
    public string? Architecture { get; set; }
    public string? InstallerType { get; set; }
    public string InstallerUrl { get; set; } = string.Empty;
    public string? SilentSwitch { get; set; }
    public string? NestedInstallerType { get; set; }
}

public class PublishToIntuneRequest
{
    public string PackageId { get; set; } = string.Empty;
}

public class PublishToIntuneResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// How an installed package shows in Apps &amp; Features, used to detect the install.
/// </summary>
public class AppsAndFeaturesEntry
{
    public string? DisplayName { get; set; }
    public string? Publisher { get; set; }
    public string? DisplayVersion { get; set; }
    public string? ProductCode { get; set; }
}
