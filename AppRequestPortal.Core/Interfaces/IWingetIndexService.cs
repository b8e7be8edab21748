namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Provides package manifest hashes from the Winget community repository.
/// </summary>
public interface IWingetIndexService
{
    /// <summary>
    /// Gets the manifest hash for a package from the Winget community repository.
    /// Returns null if the hash cannot be determined.
    /// </summary>
    /// <param name="packageId">The Winget package identifier (e.g. "Microsoft.VisualStudioCode")</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<byte[]?> GetPackageManifestHashAsync(string packageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Invalidates the cache, forcing a rebuild on next access.
    /// </summary>
    void InvalidateCache();

    /// <summary>
    /// Timestamp of the last cache refresh, or null if never cached.
    /// </summary>
    DateTime? CacheRefreshedAt { get; }
}
