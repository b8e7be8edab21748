/*
 * Tests for the winget side of the portal, run against the PortalFactory fixture with repo data
 * served by CloudStandInHost.State. Two tests call code directly: GitHubWingetService picking each
 * package's latest manifest folder from a repo file tree, and WingetManifestData merging YAML
 * manifests. The rest go over HTTP for cache-backed and live search, package details, the popular
 * list, publish permission and a background cache sync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AppRequestPortal.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

public class WingetTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public WingetTests(PortalFactory factory) => _factory = factory;

    /// <summary>
    /// Admin client shared by most tests; bob is the non-admin user.
    /// </summary>
    private Task<HttpClient> Admin() => _factory.CreateClient().SignedIn("alice@contoso.test");

    [Fact]
    public void LatestVersion_IsChosenByVersionOrder_NotByText()
    {
        var service = _factory.Services.CreateScope().ServiceProvider.GetRequiredService<GitHubWingetService>();
        // Paths follow manifests/letter/publisher/name segments/version/file. Zipper has 1.9.0 and
        // 1.10.0, where text order would pick 1.9.0. The shorter Tools package sits one level up,
        // and the README has no version folder.
        var tree = new[]
        {
            "manifests/c/Contoso/Tools/Zipper/1.9.0/Contoso.Tools.Zipper.yaml",
            "manifests/c/Contoso/Tools/Zipper/1.10.0/Contoso.Tools.Zipper.yaml",
            "manifests/c/Contoso/Tools/Zipper/1.10.0/Contoso.Tools.Zipper.installer.yaml",
            "manifests/c/Contoso/Tools/1.0.0/Contoso.Tools.yaml",
            "manifests/c/Contoso/README.md"
        };

        var latest = service.GetLatestPackageManifests(tree);

        var zipper = latest.Single(m => m.PackageId == "Contoso.Tools.Zipper");
        Assert.Equal("1.10.0", zipper.Version);
        // The publisher is the first segment; the remaining name segments are joined with dots.
        Assert.Equal(("Contoso", "Tools.Zipper"), (zipper.Publisher, zipper.PackageName));
        // Both YAML files in the chosen 1.10.0 folder are kept.
        Assert.Equal(2, zipper.ManifestPaths.Count);
        Assert.Equal("1.0.0", latest.Single(m => m.PackageId == "Contoso.Tools").Version);
    }

    [Fact]
    public void Manifests_MergeLocaleAndInstallers_WithRootDefaults()
    {
        var yaml = new YamlDotNet.Serialization.DeserializerBuilder().Build();
        // The second document sets a root InstallerType and InstallerSwitches. The x64 installer
        // inherits both, while the arm64 installer overrides the type and supplies its own
        // SilentWithProgress switch.
        var documents = new[]
        {
            "PackageIdentifier: Contoso.App\nPackageVersion: 2.0\nPackageName: App\nPublisher: Contoso\nShortDescription: Short\nTags:\n- tools\n",
            "PackageIdentifier: Contoso.App\nInstallerType: inno\nInstallerSwitches:\n  Silent: /VERYSILENT\nInstallers:\n- Architecture: x64\n  InstallerUrl: http://x/a.exe\n- Architecture: arm64\n  InstallerType: msi\n  InstallerUrl: http://x/a.msi\n  InstallerSwitches:\n    SilentWithProgress: /passive\n"
        }.Select(d => yaml.Deserialize<Dictionary<string, object>>(d)).ToList();

        var manifest = WingetManifestData.FromManifests(new PackageManifestInfo { PackageId = "Contoso.App" }, documents);

        Assert.Equal(("App", "Contoso", "2.0", "Short"), (manifest.Name, manifest.Publisher, manifest.Version, manifest.Description));
        Assert.Equal(new[] { "tools" }, manifest.Tags);
        Assert.Equal(("inno", "/VERYSILENT"), (manifest.Installers[0].InstallerType, manifest.Installers[0].SilentSwitch));
        // SilentSwitch takes SilentWithProgress when that is the only switch given.
        Assert.Equal(("msi", "/passive"), (manifest.Installers[1].InstallerType, manifest.Installers[1].SilentSwitch));
    }

    [Fact]
    public async Task Search_AnswersFromTheCache_AndLiveSearchAddsRepoPackagesToIt()
    {
        var admin = await Admin();

        // By default, search answers from the cache only, and says so with cacheOnly.
        var cached = await admin.GetFromJsonAsync<JsonElement>("/api/winget/search?query=vlc");
        Assert.True(cached.GetProperty("cacheOnly").GetBoolean());
        Assert.Equal("VideoLAN.VLC", cached.GetProperty("packages")[0].GetProperty("id").GetString());
        var before = (await admin.GetFromJsonAsync<JsonElement>("/api/winget/cache/status")).GetProperty("cachedPackages").GetInt32();

        // forceLive also searches the repo. Results carry no duplicate ids, and exactly one repo
        // package is newly added to the cache.
        var live = await admin.GetFromJsonAsync<JsonElement>("/api/winget/search?query=zip&forceLive=true");
        var ids = live.GetProperty("packages").EnumerateArray().Select(p => p.GetProperty("id").GetString()).ToList();
        Assert.Equal("7zip.7zip", ids[0]);
        Assert.Contains("Contoso.Tools.Zipper", ids);
        Assert.Equal(ids.Count, ids.Distinct().Count());
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/winget/cache/status");
        Assert.Equal(before + 1, status.GetProperty("cachedPackages").GetInt32());
    }

    [Fact]
    public async Task Package_IsReadFromItsLatestManifests()
    {
        var package = await (await Admin()).GetFromJsonAsync<JsonElement>("/api/winget/packages/Inkscape.Inkscape");

        Assert.Equal("1.4.0", package.GetProperty("version").GetString());
        var installer = Assert.Single(package.GetProperty("installers").EnumerateArray());
        Assert.Equal("msi", installer.GetProperty("installerType").GetString());
        // The homepage comes from the manifest and points into CloudStandInHost.Url.
        Assert.StartsWith(CloudStandInHost.Url, package.GetProperty("homepage").GetString());
    }

    [Fact]
    public async Task Popular_CanPublish_AndPublish()
    {
        var admin = await Admin();
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        var popular = await admin.GetFromJsonAsync<JsonElement>("/api/winget/popular");
        // The popular list comes back in this fixed order.
        Assert.Equal(new[] { "7zip.7zip", "VideoLAN.VLC", "Git.Git", "Mozilla.Firefox" },
            popular.GetProperty("packages").EnumerateArray().Select(p => p.GetProperty("id").GetString()));
        Assert.True(await admin.GetFromJsonAsync<bool>("/api/winget/can-publish"));
        Assert.False(await user.GetFromJsonAsync<bool>("/api/winget/can-publish"));

        // The non-admin gets a body with success false. The admin passes the permission check, but
        // the publish itself returns 500 here.
        var refused = await user.PostAsJsonAsync("/api/winget/publish", new { packageId = "VideoLAN.VLC" });
        Assert.False((await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.InternalServerError, (await admin.PostAsJsonAsync("/api/winget/publish", new { packageId = "VideoLAN.VLC" })).StatusCode);
    }

    [Fact]
    public async Task TriggerSync_RefreshesCachedPackagesFromTheRepo()
    {
        var admin = await Admin();
        // Copies the 2.47.1 manifests into a 2.48.0 folder with the version text replaced, so the
        // repo now has a newer release.
        var files = CloudStandInHost.State.RepoFiles;
        foreach (var name in new[] { "Git.Git.yaml", "Git.Git.installer.yaml", "Git.Git.locale.en-US.yaml" })
        {
            files[$"manifests/g/Git/Git/2.48.0/{name}"] = files[$"manifests/g/Git/Git/2.47.1/{name}"].Replace("2.47.1", "2.48.0");
        }

        (await admin.PostAsync("/api/winget/cache/trigger-sync", null)).EnsureSuccessStatusCode();

        string? version = null;
        // Up to 50 polls 200 ms apart, about 10 seconds, stopping once the cache reports 2.48.0.
        for (var i = 0; i < 50 && version != "2.48.0"; i++)
        {
            await Task.Delay(200);
            await _factory.InScope(async services => version =
                (await services.GetRequiredService<WingetCacheService>().GetCachedPackageAsync("Git.Git"))?.LatestVersion);
        }
        Assert.Equal("2.48.0", version);
    }
}
