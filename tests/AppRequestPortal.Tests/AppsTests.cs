using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

public class AppsTests : IClassFixture<PortalFactory>
{
    private const string SevenZip = "m0000000-0000-0000-0000-000000000001";
    private const string CompanyPortal = "m0000000-0000-0000-0000-000000000002";
    /// <summary>
    /// Office syncs as an app type the portal does not support, which both the support flag and the
    /// refused-visibility checks rely on.
    /// </summary>
    private const string Office = "m0000000-0000-0000-0000-000000000004";
    /// <summary>
    /// Base64 icon content, uploaded as image/png and later searched for verbatim in the icon
    /// library response.
    /// </summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";
    private readonly PortalFactory _factory;

    public AppsTests(PortalFactory factory) => _factory = factory;

    /// <summary>
    /// Signs in as alice and syncs at the start of each test that needs apps, so no test relies on
    /// another having synced first. A refused sync fails the test here through
    /// EnsureSuccessStatusCode.
    /// </summary>
    private async Task<HttpClient> SyncedAdmin()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        (await admin.PostAsync("/api/apps/sync", null)).EnsureSuccessStatusCode();
        return admin;
    }

    [Theory]
    [InlineData("#microsoft.graph.win32LobApp", AppPlatform.Windows, true)]
    [InlineData("#microsoft.graph.iosStoreApp", AppPlatform.iOS, true)]
    [InlineData("#microsoft.graph.officeSuiteApp", AppPlatform.Windows, false)]
    [InlineData("#microsoft.graph.macOSDmgApp", AppPlatform.MacOS, false)]
    [InlineData("#microsoft.graph.somethingNew", AppPlatform.Unknown, false)]
    [InlineData(null, AppPlatform.Unknown, false)]
    public void AppType_MapsToPlatformAndSupport(string? odataType, AppPlatform platform, bool supported)
    {
        // The third tuple element is not checked here.
        var (actualPlatform, actualSupported, _) = App.GetAppTypeInfo(odataType);

        Assert.Equal(platform, actualPlatform);
        Assert.Equal(supported, actualSupported);
    }

    [Fact]
    public async Task Sync_BringsIntuneAppsIn_HiddenFromUsersUntilMadeVisible()
    {
        var admin = await SyncedAdmin();
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        // The admin list includes hidden apps, which is why synced apps can be found here before
        // any of them is made visible.
        var apps = await admin.GetFromJsonAsync<JsonElement>("/api/apps/admin");
        var sevenZip = apps.EnumerateArray().Single(a => a.GetProperty("id").GetString() == SevenZip);
        Assert.Equal((int)AppPlatform.Windows, sevenZip.GetProperty("platform").GetInt32());
        Assert.True(sevenZip.GetProperty("isSupportedAppType").GetBoolean());
        Assert.Equal("Utilities", sevenZip.GetProperty("category").GetString());
        Assert.False(apps.EnumerateArray().Single(a => a.GetProperty("id").GetString() == Office).GetProperty("isSupportedAppType").GetBoolean());
        // Until it is made visible, a synced app answers a plain user with 404 rather than 403.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"/api/apps/{CompanyPortal}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/api/apps/sync", null)).StatusCode);
    }

    [Fact]
    public async Task Visibility_CreatesGroupAndAssignment_AndDeletesThemWhenHidden()
    {
        var admin = await SyncedAdmin();
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        var shown = await (await admin.PatchAsJsonAsync($"/api/apps/{CompanyPortal}/visibility", new { isVisible = true }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var groupId = shown.GetProperty("targetGroupId").GetString();
        var assignmentId = shown.GetProperty("intuneAssignmentId").GetString();
        Assert.NotNull(CloudStandInHost.State.FindGroup(groupId!));
        var assignments = CloudStandInHost.State.FindApp(CompanyPortal)!["assignments"]!.AsArray();
        Assert.Contains(assignments, a => (string?)a!["id"] == assignmentId && (string?)a["target"]!["groupId"] == groupId);
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync($"/api/apps/{CompanyPortal}")).StatusCode);
        // While approval is required, the general PATCH refuses to hide the app with 400. Approval
        // is switched off again before hiding it through the visibility endpoint.
        await admin.PatchAsJsonAsync($"/api/apps/{CompanyPortal}", new { requiresApproval = true });
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PatchAsJsonAsync($"/api/apps/{CompanyPortal}", new { isVisible = false })).StatusCode);
        await admin.PatchAsJsonAsync($"/api/apps/{CompanyPortal}", new { requiresApproval = false });

        (await admin.PatchAsJsonAsync($"/api/apps/{CompanyPortal}/visibility", new { isVisible = false, deleteDeployment = true }))
            .EnsureSuccessStatusCode();
        // With deleteDeployment set, hiding removes both the group and the assignment that were
        // created when the app was shown.
        Assert.Null(CloudStandInHost.State.FindGroup(groupId!));
        Assert.DoesNotContain(assignments, a => (string?)a!["id"] == assignmentId);

        // An unsupported app type cannot be made visible.
        var refused = await admin.PatchAsJsonAsync($"/api/apps/{Office}/visibility", new { isVisible = true });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task Paginated_SearchesFiltersSortsAndPages()
    {
        var admin = await SyncedAdmin();

        // Page 2 at one item per page, sorted by name descending, must equal item index 1 of the
        // full sorted list fetched next. This ties paging to the sort order.
        var page = await admin.GetFromJsonAsync<JsonElement>("/api/apps/paginated?includeHidden=true&sortBy=name&sortDescending=true&pageSize=1&page=2");
        Assert.Equal(1, page.GetProperty("items").GetArrayLength());
        Assert.Equal(2, page.GetProperty("page").GetInt32());
        var all = await admin.GetFromJsonAsync<JsonElement>("/api/apps/paginated?includeHidden=true&sortBy=name&sortDescending=true&pageSize=100");
        Assert.Equal(all.GetProperty("items")[1].GetProperty("id").GetString(), page.GetProperty("items")[0].GetProperty("id").GetString());

        // The search is matched regardless of case ("PORTAL") and is combined with the platform
        // filter.
        var found = await admin.GetFromJsonAsync<JsonElement>("/api/apps/paginated?includeHidden=true&platform=iOS&search=PORTAL");
        Assert.Equal(CompanyPortal, Assert.Single(found.GetProperty("items").EnumerateArray()).GetProperty("id").GetString());
        // includeHidden is left out, so hidden apps are excluded and the count is zero.
        var hidden = await admin.GetFromJsonAsync<JsonElement>("/api/apps/paginated?search=Microsoft%20365");
        Assert.Equal(0, hidden.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task AdminEdits_ChangeWhatTheAppShows_AndFeaturedReachesIntune()
    {
        var admin = await SyncedAdmin();

        // Each field is changed through its own endpoint, and the results are read back together
        // afterwards.
        await admin.PatchAsJsonAsync($"/api/apps/{SevenZip}/cost", new { cost = 12.5 });
        await admin.PatchAsJsonAsync($"/api/apps/{SevenZip}/assignment-type", new { assignmentType = AssignmentType.Device });
        await admin.PatchAsJsonAsync($"/api/apps/{SevenZip}/target-group", new { targetGroupId = "g-1", targetGroupName = "Zip Users" });
        await admin.PatchAsJsonAsync($"/api/apps/{SevenZip}", new { isFeatured = true, category = "Tools" });
        await admin.PatchAsJsonAsync($"/api/apps/{SevenZip}/deployment-options", new
        {
            installBehavior = InstallBehavior.User, deviceRestartBehavior = DeviceRestartBehavior.Suppress,
            endUserNotification = EndUserNotification.HideAll, allowAvailableUninstall = false
        });
        await admin.PutAsJsonAsync($"/api/apps/{SevenZip}/icon", new { iconBase64 = Png, contentType = "image/png" });

        var app = await admin.GetFromJsonAsync<JsonElement>($"/api/apps/{SevenZip}");
        Assert.Equal(12.5m, app.GetProperty("cost").GetDecimal());
        Assert.Equal((int)AssignmentType.Device, app.GetProperty("assignmentType").GetInt32());
        Assert.Equal("Zip Users", app.GetProperty("targetGroupName").GetString());
        Assert.Equal("Tools", app.GetProperty("category").GetString());
        Assert.Equal((int)InstallBehavior.User, app.GetProperty("installBehavior").GetInt32());
        Assert.False(app.GetProperty("allowAvailableUninstall").GetBoolean());
        Assert.True((bool)CloudStandInHost.State.FindApp(SevenZip)!["isFeatured"]!);
        // An uploaded icon is expected to appear in the icon library.
        Assert.Contains(Png, await admin.GetStringAsync("/api/apps/icon-library"));

        await admin.DeleteAsync($"/api/apps/{SevenZip}/icon");
        app = await admin.GetFromJsonAsync<JsonElement>($"/api/apps/{SevenZip}");
        // After the icon is deleted, iconBase64 comes back as JSON null rather than being missing.
        Assert.Equal(JsonValueKind.Null, app.GetProperty("iconBase64").ValueKind);
        await admin.PatchAsJsonAsync($"/api/apps/{SevenZip}", new { isFeatured = false });
    }

    [Fact]
    public async Task ReadOnlyLookups_AnswerFromIntune()
    {
        var admin = await SyncedAdmin();
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        var filters = await admin.GetFromJsonAsync<JsonElement>("/api/apps/filters?platform=iOS");
        // The platform filter narrows the assignment filters down to exactly one.
        Assert.Equal("Supervised iPhones", Assert.Single(filters.EnumerateArray()).GetProperty("displayName").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/apps/filters")).StatusCode);
        var devices = await user.GetFromJsonAsync<JsonElement>($"/api/apps/user/{CloudStandInHost.BobId}/devices");
        Assert.Equal(2, devices.GetProperty("devices").GetArrayLength());
        var dave = await _factory.CreateClient().SignedIn("dave@contoso.test");
        // dave is refused until he belongs to the on-behalf group.
        Assert.Equal(HttpStatusCode.Forbidden, (await dave.GetAsync($"/api/apps/user/{CloudStandInHost.BobId}/devices")).StatusCode);
        // Dave joins the on-behalf group, which lands on the second page of his memberships.
        var daveGroups = Enumerable.Range(0, 101)
            .Select(i => new JsonObject { ["id"] = $"g-dave-{i}", ["displayName"] = $"Dave {i}", ["members"] = new JsonArray("a0000000-0000-0000-0000-000000000004") }).ToList();
        // Range(0, 101) gives 101 groups, g-dave-0 to g-dave-100, each with dave as a member. The
        // last of them is the one set as the on-behalf group.
        CloudStandInHost.State.Groups.AddRange(daveGroups);
        // The whole settings object is read and written back, so only the one key changes.
        var settings = await admin.GetFromJsonAsync<Dictionary<string, JsonElement>>("/api/settings");
        settings!["requestOnBehalfGroupId"] = JsonSerializer.SerializeToElement("g-dave-100");
        (await admin.PutAsJsonAsync("/api/settings", settings)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.OK, (await dave.GetAsync($"/api/apps/user/{CloudStandInHost.BobId}/devices")).StatusCode);
        // JsonObject has no value equality, so Contains removes exactly the group objects added
        // above.
        CloudStandInHost.State.Groups.RemoveAll(daveGroups.Contains);
        // The admin can read bob's devices without being in the on-behalf group.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/apps/user/{CloudStandInHost.BobId}/devices")).StatusCode);
        Assert.Contains("Productivity", await user.GetStringAsync("/api/apps/categories"));
        var access = await user.GetFromJsonAsync<JsonElement>($"/api/apps/{SevenZip}/check-access");
        // The check-access answer says bob has no access to SevenZip.
        Assert.False(access.GetProperty("hasAccess").GetBoolean());
    }

    [Fact]
    public async Task DeleteFromIntune_RemovesTheAppThereAndHere()
    {
        // This app is deleted by this test only, so its id is kept local.
        const string expenses = "m0000000-0000-0000-0000-000000000003";
        var admin = await SyncedAdmin();

        (await admin.DeleteAsync($"/api/apps/{expenses}/intune")).EnsureSuccessStatusCode();

        Assert.Null(CloudStandInHost.State.FindApp(expenses));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/apps/{expenses}")).StatusCode);
    }

    [Fact]
    public async Task Rollback_SwitchesToThePreviousRecordedVersion()
    {
        var admin = await SyncedAdmin();
        // Writes two history rows straight into the database through a scoped AppDbContext: an
        // archived 23.01 under another Intune id, and a current 16.0 under Office's own id.
        await _factory.InScope(async services =>
        {
            var db = services.GetRequiredService<AppDbContext>();
            db.AppVersionHistories.Add(new AppVersionHistory { AppId = Office, Version = "23.01", IntuneAppId = "old-intune-id", Status = VersionStatus.Archived });
            db.AppVersionHistories.Add(new AppVersionHistory { AppId = Office, Version = "16.0", IntuneAppId = Office, Status = VersionStatus.Current });
            await db.SaveChangesAsync();
        });

        (await admin.PostAsync($"/api/apps/{Office}/rollback", null)).EnsureSuccessStatusCode();

        var app = await admin.GetFromJsonAsync<JsonElement>($"/api/apps/{Office}");
        // Rollback takes the archived row, so both the version and the Intune app id change to
        // that row's values.
        Assert.Equal("23.01", app.GetProperty("version").GetString());
        Assert.Equal("old-intune-id", app.GetProperty("intuneAppId").GetString());
    }
}
