using System.IO.Compression;
using AppRequestPortal.Core.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Streams the Microsoft WinGet community source MSIX from cdn.winget.microsoft.com,
/// extracts Public/index.db, and exposes package manifest content hashes via SQLite.
/// </summary>
public class WingetIndexService : IWingetIndexService
{
    private const string IndexUrl = "https://cdn.winget.microsoft.com/cache/source2.msix";
    private const string IndexDbEntryName = "Public/index.db";

    private readonly HttpClient _httpClient;
    private readonly ILogger<WingetIndexService> _logger;
    private readonly string _cacheDir;
    private readonly TimeSpan _cacheTtl = TimeSpan.FromHours(12);
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private DateTime? _cachedAt;
    private volatile bool _invalidated;

    public WingetIndexService(IHttpClientFactory httpClientFactory, ILogger<WingetIndexService> logger)
    {
        _httpClient = httpClientFactory.CreateClient();
        _logger = logger;
        // The cache lives under the system temp directory and is shared by every instance of this
        // service on the machine.
        _cacheDir = Path.Combine(Path.GetTempPath(), "AppRequestPortal", "winget-index");
        Directory.CreateDirectory(_cacheDir);
    }

    /// <summary>
    /// UTC timestamp of the last successful index.db refresh, or null if no refresh has happened yet.
    /// </summary>
    public DateTime? CacheRefreshedAt => _cachedAt;

    /// <summary>
    /// Drop the cached index state so the next lookup re-downloads the MSIX and index.db,
    /// even if the files are still within the 12h TTL window.
    /// </summary>
    public void InvalidateCache()
    {
        _logger.LogInformation("WinGet index cache invalidated; next lookup will re-download source2.msix");
        _cachedAt = null;
        _invalidated = true;
    }

    /// <summary>
    /// Returns the content hash of the published manifest for <paramref name="packageId"/>,
    /// drawn from Microsoft's community source's index.db. Returns null if the index can't be
    /// refreshed or the package isn't present (which should not happen for public packages
    /// but is handled defensively).
    /// </summary>
    public async Task<byte[]?> GetPackageManifestHashAsync(string packageId, CancellationToken cancellationToken = default)
    {
        // Blank ids return null without touching the index, so no download is triggered.
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return null;
        }

        var dbPath = await EnsureIndexAsync(cancellationToken);
        if (dbPath is null)
        {
            return null;
        }

        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            // No pooled connection keeps the file open after a lookup, so a refresh can replace it
            Pooling = false,
        }.ToString();

        try
        {
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            await using var command = connection.CreateCommand();
            // The id match is case-insensitive, and only the first matching row is read.
            command.CommandText = "SELECT hash FROM packages WHERE id = $id COLLATE NOCASE LIMIT 1";
            command.Parameters.AddWithValue("$id", packageId);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                _logger.LogWarning("Package {PackageId} not found in WinGet index", packageId);
                return null;
            }

            if (await reader.IsDBNullAsync(0, cancellationToken))
            {
                _logger.LogWarning("Package {PackageId} has a null hash in WinGet index", packageId);
                return null;
            }

            var bytes = reader.GetFieldValue<byte[]>(0);
            // Only 32-byte values are returned. Any other length is logged and treated as missing.
            if (bytes.Length != 32)
            {
                _logger.LogWarning("Unexpected hash length {Length} for {PackageId} (expected 32)", bytes.Length, packageId);
                return null;
            }

            return bytes;
        }
        catch (SqliteException ex)
        {
            _logger.LogError(ex, "Failed to query WinGet index for {PackageId}", packageId);
            return null;
        }
    }

    private async Task<string?> EnsureIndexAsync(CancellationToken cancellationToken)
    {
        var msixPath = Path.Combine(_cacheDir, "source2.msix");
        var dbPath = Path.Combine(_cacheDir, "index.db");

        if (IsCacheFresh(msixPath, dbPath))
        {
            return dbPath;
        }

        // The freshness check is repeated inside the lock. A caller that waited while another
        // caller refreshed then reuses the new files instead of downloading again.
        await _refreshLock.WaitAsync(cancellationToken);
        // The cache folder is shared by every instance and process on the machine, so each
        // refresh writes files of its own and then moves them into place: a reader or another
        // refresh never sees a partly written file.
        var newMsixPath = Path.Combine(_cacheDir, $"{Guid.NewGuid():N}.msix");
        var newDbPath = Path.Combine(_cacheDir, $"{Guid.NewGuid():N}.db");
        try
        {
            if (IsCacheFresh(msixPath, dbPath))
            {
                return dbPath;
            }

            _logger.LogInformation("Downloading WinGet community index from {Url}", IndexUrl);

            // If the download fails, the catch returns null and the previous files stay as they were.
            await using (var response = await _httpClient.GetStreamAsync(IndexUrl, cancellationToken))
            await using (var msix = File.Create(newMsixPath))
            {
                await response.CopyToAsync(msix, cancellationToken);
            }

            using (var archive = ZipFile.OpenRead(newMsixPath))
            {
                var entry = archive.GetEntry(IndexDbEntryName);
                if (entry is null)
                {
                    _logger.LogError("WinGet index MSIX did not contain {Entry}", IndexDbEntryName);
                    return null;
                }

                entry.ExtractToFile(newDbPath);
            }

            // Extraction stamps the archive entry's own time; freshness is read from the file's
            // write time after a restart, so it is set to the time of this refresh.
            File.SetLastWriteTimeUtc(newDbPath, DateTime.UtcNow);
            File.Move(newMsixPath, msixPath, overwrite: true);
            File.Move(newDbPath, dbPath, overwrite: true);

            // The timestamp is set and the invalidation flag cleared only after extraction
            // succeeds. A failed refresh leaves the cache marked stale.
            _cachedAt = DateTime.UtcNow;
            _invalidated = false;
            _logger.LogInformation("WinGet community index refreshed (cached at {CachedAt:O})", _cachedAt);
            return dbPath;
        }
        // A cancelled refresh passes the cancellation on to the caller.
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Failed to refresh WinGet community index");
            return null;
        }
        finally
        {
            File.Delete(newMsixPath);
            File.Delete(newDbPath);
            _refreshLock.Release();
        }
    }

    private bool IsCacheFresh(string msixPath, string dbPath)
    {
        if (!File.Exists(msixPath) || !File.Exists(dbPath))
        {
            return false;
        }

        if (_invalidated)
        {
            return false;
        }

        // Rehydrate from disk if we're starting a new process with a warm cache.
        _cachedAt ??= File.GetLastWriteTimeUtc(dbPath);

        // Fresh means less than 12 hours old. A file written 11 hours ago is reused, and one
        // written 13 hours ago triggers a download.
        return DateTime.UtcNow - _cachedAt < _cacheTtl;
    }
}
