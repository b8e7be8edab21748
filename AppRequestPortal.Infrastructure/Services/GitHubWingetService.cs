/*
 * Lists and reads winget package manifests from a GitHub repository. Packages are found from the
 * whole git tree (GetRepositoryTreeAsync, then GetLatestPackageManifests), from one package's
 * folder through the contents API, or through code search. Each route yields a PackageManifestInfo
 * naming a latest version folder and its files. FetchPackageManifestAsync then downloads that
 * folder's YAML from the raw host, and WingetManifestData.FromManifests merges it, with
 * WingetInstallerData filling installer gaps from the root document. The repository and token set
 * through SetRepository and SetAuthToken are kept on the instance and used by every later request.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Reads a winget-pkgs repository on GitHub: its git tree, the latest version folder of each
/// package (manifests/{letter}/{Publisher}/{Package}/{Version}/) and that folder's YAML manifests.
/// The API and raw-content hosts are the settings GitHub:ApiBaseUrl and GitHub:RawBaseUrl.
/// </summary>
public class GitHubWingetService
{
    private const string DefaultRepository = "https://github.com/microsoft/winget-pkgs";
    /// <summary>
    /// Used for tree lookups without a SHA, for contents queries and for raw file URLs.
    /// </summary>
    private const string Branch = "master";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<GitHubWingetService> _logger;
    private readonly string _apiBaseUrl;
    private readonly string _rawBaseUrl;
    /// <summary>
    /// Held as owner/name and built into every URL here. SetRepository replaces it, so one instance
    /// serves one repository at a time.
    /// </summary>
    private string _repository = "microsoft/winget-pkgs";
    private string? _authToken;

    public GitHubWingetService(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<GitHubWingetService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        // Trimming lets the settings end with or without a slash before paths are appended.
        _apiBaseUrl = (configuration["GitHub:ApiBaseUrl"] ?? "https://api.github.com").TrimEnd('/');
        _rawBaseUrl = (configuration["GitHub:RawBaseUrl"] ?? "https://raw.githubusercontent.com").TrimEnd('/');
    }

    /// <summary>
    /// Takes the owner and name from a repository URL such as https://github.com/owner/repo.
    /// </summary>
    public void SetRepository(string? repositoryUrl)
    {
        var parts = new Uri(string.IsNullOrWhiteSpace(repositoryUrl) ? DefaultRepository : repositoryUrl.Trim())
            .AbsolutePath.Trim('/').Split('/');
        _repository = $"{parts[0]}/{parts[1].Replace(".git", "")}";
    }

    /// <summary>
    /// A blank token counts as none, and requests then go without Authorization.
    /// </summary>
    public void SetAuthToken(string? token) => _authToken = string.IsNullOrWhiteSpace(token) ? null : token;

    /// <summary>
    /// The paths of every file under manifests/ in the repository's tree.
    /// </summary>
    public async Task<List<string>> GetRepositoryTreeAsync(string? treeSha = null, CancellationToken cancellationToken = default)
    {
        // With no SHA the branch name is used; recursive=1 asks GitHub for the whole tree in one
        // response.
        using var tree = await GetJsonAsync($"{_apiBaseUrl}/repos/{_repository}/git/trees/{treeSha ?? Branch}?recursive=1", cancellationToken);
        // Keeps only files (blobs), not folders, and only those under manifests/.
        return tree!.RootElement.GetProperty("tree").EnumerateArray()
            .Where(e => e.GetProperty("type").GetString() == "blob")
            .Select(e => e.GetProperty("path").GetString()!)
            .Where(p => p.StartsWith("manifests/", StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// One entry per package: its latest version folder and the manifest files in it.
    /// </summary>
    public List<PackageManifestInfo> GetLatestPackageManifests(IEnumerable<string> tree) =>
        tree.Select(ParseManifestPath)
            .OfType<(string PackageId, string Folder, string Path)>()
            .GroupBy(m => m.Folder)
            .Select(folder => ToInfo(folder.First().PackageId, folder.Key, folder.Select(f => f.Path)))
            .GroupBy(i => i.PackageId, StringComparer.OrdinalIgnoreCase)
            .Select(versions => versions.Aggregate((latest, v) => WingetUpdateService.IsNewerVersion(v.Version, latest.Version) ? v : latest))
            .ToList();

    /// <summary>
    /// Looks up one package through the contents API: it lists the package folder, picks the newest
    /// subfolder as the version, then lists that folder's files. Returns null when the package
    /// folder is missing (404) or has no subfolders.
    /// </summary>
    public async Task<PackageManifestInfo?> GetLatestPackageManifestInfoAsync(string packageId)
    {
        // For example, Microsoft.VisualStudioCode becomes manifests/m/Microsoft/VisualStudioCode.
        // An empty id throws on packageId[0].
        var packageFolder = PackageFolder(packageId);
        using var versions = await GetJsonAsync($"{_apiBaseUrl}/repos/{_repository}/contents/{packageFolder}?ref={Branch}");
        // The null seed makes the first folder the starting candidate. Each later folder replaces
        // it when WingetUpdateService.IsNewerVersion says it is newer.
        var latest = versions?.RootElement.EnumerateArray()
            .Where(e => e.GetProperty("type").GetString() == "dir")
            .Select(e => e.GetProperty("name").GetString()!)
            .Aggregate((string?)null, (latest, v) => latest == null || WingetUpdateService.IsNewerVersion(v, latest) ? v : latest);
        if (latest == null)
        {
            return null;
        }

        var versionFolder = $"{packageFolder}/{latest}";
        using var files = await GetJsonAsync($"{_apiBaseUrl}/repos/{_repository}/contents/{versionFolder}?ref={Branch}");
        // A missing version folder gives no paths, and the check below then yields null.
        var paths = files?.RootElement.EnumerateArray()
            .Where(e => e.GetProperty("type").GetString() == "file")
            .Select(e => e.GetProperty("path").GetString()!)
            .ToList() ?? new List<string>();
        // A folder holding a nested package's versions has no manifests of this package itself.
        return paths.Any(p => Path.GetFileName(p).StartsWith(packageId + ".", StringComparison.OrdinalIgnoreCase))
            ? ToInfo(packageId, versionFolder, paths)
            : null;
    }

    public Task<PackageManifestInfo?> FetchPackageByIdAsync(string packageId) => GetLatestPackageManifestInfoAsync(packageId);

    /// <summary>
    /// GitHub code search for manifests whose path names the query; empty when the search fails.
    /// </summary>
    public async Task<List<PackageManifestInfo>> SearchPackageManifestsAsync(string query, int limit)
    {
        try
        {
            // The escaped query limits GitHub code search to this repository's manifests and to
            // paths containing the query.
            var q = Uri.EscapeDataString($"{query} in:path repo:{_repository} path:manifests");
            using var result = await GetJsonAsync($"{_apiBaseUrl}/search/code?q={q}&per_page=100");
            // A 404 result or an answer without items throws here and ends in the catch below.
            var paths = result!.RootElement.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("path").GetString()!);
            // Only the files the search returned are grouped, so the version chosen is the newest
            // among those hits. The limit then caps how many packages are returned.
            return GetLatestPackageManifests(paths).Take(limit).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GitHub code search failed for {Query}", query);
            return new List<PackageManifestInfo>();
        }
    }

    /// <summary>
    /// Reads the version folder's manifests (one singleton file, or version, installer and locale
    /// files) into one package; null when the folder's files can't be read.
    /// </summary>
    public async Task<WingetManifestData?> FetchPackageManifestAsync(PackageManifestInfo info, CancellationToken cancellationToken = default)
    {
        // Holds one parsed document per YAML file, in ManifestPaths order. That order decides
        // which file's value FromManifests takes first.
        var documents = new List<Dictionary<string, object>>();
        foreach (var path in info.ManifestPaths.Where(p => p.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)))
        {
            // The raw file URL is the host, then owner/name, then the branch, then the file's
            // repository path.
            var yaml = await GetTextAsync($"{_rawBaseUrl}/{_repository}/{Branch}/{path}", cancellationToken);
            // One unreadable file drops the whole package rather than returning it partly read.
            if (yaml == null)
            {
                return null;
            }
            // YamlDotNet returns nested mappings as Dictionary<object, object> and lists as
            // List<object>, which is what FromManifests expects. An empty file parses to null and
            // is kept as an empty document.
            documents.Add(new DeserializerBuilder().Build().Deserialize<Dictionary<string, object>>(yaml) ?? new());
        }
        // A folder with no .yaml files yields null.
        return documents.Count == 0 ? null : WingetManifestData.FromManifests(info, documents);
    }

    /// <summary>
    /// Splits a manifest path into its package id, version folder and path. Returns null for
    /// non-YAML files, for paths that are too short, and for files not named after the package
    /// their folders spell out. GetLatestPackageManifests drops those nulls.
    /// </summary>
    private static (string PackageId, string Folder, string Path)? ParseManifestPath(string path)
    {
        // manifests/{letter}/{Publisher}/{Package...}/{Version}/{PackageId}[.installer|.locale.xx].yaml
        var segments = path.Split('/');
        // Six segments is the minimum: manifests, letter, publisher, one package segment, version
        // and file name.
        if (segments.Length < 6 || !path.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var packageId = string.Join('.', segments[2..^2]);
        var fileName = segments[^1];
        return fileName.StartsWith(packageId + ".", StringComparison.OrdinalIgnoreCase)
            ? (packageId, string.Join('/', segments[..^1]), path)
            : null;
    }

    /// <summary>
    /// Reads publisher, name and version back from the folder's segments. For example,
    /// manifests/m/Microsoft/VisualStudioCode/Insiders/1.0 gives Microsoft,
    /// VisualStudioCode.Insiders and 1.0.
    /// </summary>
    private static PackageManifestInfo ToInfo(string packageId, string versionFolder, IEnumerable<string> paths)
    {
        var segments = versionFolder.Split('/');
        return new PackageManifestInfo
        {
            PackageId = packageId,
            Publisher = segments[2],
            PackageName = string.Join('.', segments[3..^1]),
            Version = segments[^1],
            ManifestPaths = paths.ToList()
        };
    }

    /// <summary>
    /// Puts the folders under the id's lower-cased first letter and turns each dot into a slash.
    /// </summary>
    private static string PackageFolder(string packageId) =>
        $"manifests/{char.ToLowerInvariant(packageId[0])}/{packageId.Replace('.', '/')}";

    private HttpRequestMessage Request(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // GitHub's API rejects requests that carry no User-Agent header.
        request.Headers.UserAgent.ParseAdd("AppRequestPortal");
        if (_authToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
        }
        return request;
    }

    /// <summary>
    /// Returns a parsed JSON document that the caller must dispose. A 404 gives null, and any other
    /// failure status throws HttpRequestException.
    /// </summary>
    private async Task<JsonDocument?> GetJsonAsync(string url, CancellationToken cancellationToken = default)
    {
        using var client = _httpClientFactory.CreateClient();
        using var response = await client.SendAsync(Request(url), cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Unlike GetJsonAsync, every failure status gives null, not only 404; network errors still
    /// throw.
    /// </summary>
    private async Task<string?> GetTextAsync(string url, CancellationToken cancellationToken)
    {
        using var client = _httpClientFactory.CreateClient();
        using var response = await client.SendAsync(Request(url), cancellationToken);
        return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(cancellationToken) : null;
    }
}

/// <summary>
/// A package's latest version folder in the repository.
/// </summary>
public class PackageManifestInfo
{
    public string PackageId { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// The repository paths of the files in the version folder, as given by the tree, the search or
    /// the contents listing.
    /// </summary>
    public List<string> ManifestPaths { get; set; } = new();
}

/// <summary>
/// A package as read from its manifests (or from the seed file, which also carries the
/// popularity rank and category).
/// </summary>
public class WingetManifestData
{
    public string PackageId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Homepage { get; set; }
    public string? License { get; set; }
    public string? IconUrl { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<WingetInstallerData> Installers { get; set; } = new();
    /// <summary>
    /// FromManifests leaves this and Category unset.
    /// </summary>
    public int? PopularityRank { get; set; }
    public string? Category { get; set; }

    /// <summary>
    /// Merges a folder's manifest documents; installer fields set at the root apply to every
    /// installer that doesn't set them itself.
    /// </summary>
    public static WingetManifestData FromManifests(PackageManifestInfo info, List<Dictionary<string, object>> documents)
    {
        // The first document in list order that has the key with a non-null value wins.
        string? Field(string name) => documents.Select(d => d.TryGetValue(name, out var v) ? v?.ToString() : null).FirstOrDefault(v => v != null);
        // The document holding Installers (the installer or singleton manifest) also supplies the
        // root-level installer defaults. If no document has it, the installer list is empty.
        var root = documents.FirstOrDefault(d => d.ContainsKey("Installers")) ?? new();

        // Identity fields fall back to what the folder path gave, and Description and Homepage
        // each try a second key. Tags are pooled from all documents with exact duplicates removed,
        // and installer entries that aren't mappings are dropped.
        return new WingetManifestData
        {
            PackageId = Field("PackageIdentifier") ?? info.PackageId,
            Version = Field("PackageVersion") ?? info.Version,
            Name = Field("PackageName") ?? info.PackageName,
            Publisher = Field("Publisher") ?? info.Publisher,
            Description = Field("Description") ?? Field("ShortDescription"),
            Homepage = Field("PackageUrl") ?? Field("PublisherUrl"),
            License = Field("License"),
            Tags = documents.SelectMany(d => d.TryGetValue("Tags", out var t) && t is List<object> tags ? tags : new List<object>())
                .Select(t => t.ToString()!).Distinct().ToList(),
            Installers = (root.TryGetValue("Installers", out var list) && list is List<object> installers ? installers : new List<object>())
                .OfType<Dictionary<object, object>>()
                .Select(i => WingetInstallerData.From(i, root))
                .ToList()
        };
    }
}

/// <summary>
/// Holds the fields read from one installer entry, with gaps filled from the root document.
/// </summary>
public class WingetInstallerData
{
    public string? Architecture { get; set; }
    public string? InstallerType { get; set; }
    public string? InstallerUrl { get; set; }
    public string? InstallerSha256 { get; set; }
    public string? SilentSwitch { get; set; }
    public string? NestedInstallerType { get; set; }

    public static WingetInstallerData From(Dictionary<object, object> installer, Dictionary<string, object> root)
    {
        // The installer's own key wins, then the root's, otherwise null. For example, if the root
        // sets InstallerType exe and an entry doesn't, the entry gets exe.
        object? Value(string name) => installer.TryGetValue(name, out var v) ? v : root.GetValueOrDefault(name);
        // The switches mapping comes whole from one level, not merged key by key. A value that
        // isn't a mapping gives no switches.
        var switches = Value("InstallerSwitches") as Dictionary<object, object>;
        // SilentSwitch takes Silent first, then SilentWithProgress.
        return new WingetInstallerData
        {
            Architecture = Value("Architecture")?.ToString(),
            InstallerType = Value("InstallerType")?.ToString(),
            InstallerUrl = Value("InstallerUrl")?.ToString(),
            InstallerSha256 = Value("InstallerSha256")?.ToString(),
            SilentSwitch = (switches?.GetValueOrDefault("Silent") ?? switches?.GetValueOrDefault("SilentWithProgress"))?.ToString(),
            NestedInstallerType = Value("NestedInstallerType")?.ToString()
        };
    }
}
