/*
 * Walks one package through the catalog by role. The helpdesk client syncs the catalog from the
 * CloudStandInHost server's mobile apps and annotates a package with metadata and an icon. Only
 * the IT lead client may change deployment options, and a plain user can't list packages at all.
 * The last part changes the shared State.MobileApps list between syncs and puts it back the way it
 * was.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace AppRequestPortal.Tests;

public class PackageCatalogTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public PackageCatalogTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task Helpdesk_SyncsAndAnnotatesTheCatalog_ITLeadSetsDeploymentOptions()
    {
        var helpdesk = await _factory.CreateClient().SignedIn("carol@contoso.test");
        var itLead = await _factory.CreateClient().SignedIn("alice@contoso.test");
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        var sync = await (await helpdesk.PostAsync("/api/packages/sync", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(CloudStandInHost.State.MobileApps.Count, sync.GetProperty("totalPackages").GetInt32());
        var packages = await helpdesk.GetFromJsonAsync<JsonElement>("/api/packages");
        // Single throws if the synced list holds this package id zero times or more than once, so
        // it also checks that sync adds no duplicate rows.
        var sevenZip = packages.EnumerateArray().Single(p => p.GetProperty("intunePackageId").GetString() == "m0000000-0000-0000-0000-000000000001");
        var id = sevenZip.GetProperty("id").GetInt32();
        Assert.Equal("1607", sevenZip.GetProperty("minimumOS").GetString());
        var status = await helpdesk.GetFromJsonAsync<JsonElement>("/api/packages/sync-status");
        Assert.Equal("Succeeded", status.GetProperty("lastSync").GetProperty("status").GetString());

        (await helpdesk.PutAsJsonAsync($"/api/packages/{id}/metadata", new { category = "Tools", isFeatured = true, notes = "zip" })).EnsureSuccessStatusCode();
        // The upload answers 204, and the later GET returns exactly the decoded bytes, so the icon
        // is kept as binary rather than as the base64 text that was sent.
        Assert.Equal(HttpStatusCode.NoContent,
            (await helpdesk.PostAsJsonAsync($"/api/packages/{id}/icon", new { iconBase64 = "iVBORw0KGgo=", contentType = "image/png" })).StatusCode);
        var detail = await helpdesk.GetFromJsonAsync<JsonElement>($"/api/packages/{id}/detail");
        Assert.Equal("Tools", detail.GetProperty("internalData").GetProperty("category").GetString());
        Assert.True(detail.GetProperty("internalData").GetProperty("hasIcon").GetBoolean());
        Assert.Equal("Igor Pavlov", detail.GetProperty("internalData").GetProperty("manufacturer").GetString());
        Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), await helpdesk.GetByteArrayAsync($"/api/packages/{id}/icon"));

        var options = new { installBehavior = 1, deviceRestartBehavior = 2, endUserNotification = 0, allowAvailableUninstall = false };
        // The helpdesk client and the IT lead client send the same options body, so only the
        // signed-in role decides between 403 and success.
        Assert.Equal(HttpStatusCode.Forbidden, (await helpdesk.PutAsJsonAsync($"/api/packages/{id}/deployment-options", options)).StatusCode);
        var updated = await (await itLead.PutAsJsonAsync($"/api/packages/{id}/deployment-options", options)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, updated.GetProperty("deviceRestartBehavior").GetInt32());
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/packages")).StatusCode);

        // A package the service drops is deactivated, and when it comes back the same row is
        // active again with its metadata.
        var app = CloudStandInHost.State.FindApp("m0000000-0000-0000-0000-000000000001")!;
        // The index is kept so the app goes back into the same position, leaving the shared list
        // in its original order for later tests in the run.
        var index = CloudStandInHost.State.MobileApps.IndexOf(app);
        CloudStandInHost.State.MobileApps.Remove(app);
        var dropped = await (await helpdesk.PostAsync("/api/packages/sync", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The app is put back before the assertions, so a failing assertion below still leaves the
        // shared list complete.
        CloudStandInHost.State.MobileApps.Insert(index, app);
        Assert.Equal(1, dropped.GetProperty("deactivatedPackages").GetInt32());
        var back = await (await helpdesk.PostAsync("/api/packages/sync", null)).Content.ReadFromJsonAsync<JsonElement>();
        // Zero new packages on the next sync shows the returning app was matched to its old row
        // instead of being inserted again.
        Assert.Equal(0, back.GetProperty("newPackages").GetInt32());
        packages = await helpdesk.GetFromJsonAsync<JsonElement>("/api/packages");
        Assert.Equal("Tools", packages.EnumerateArray().Single(p => p.GetProperty("id").GetInt32() == id).GetProperty("category").GetString());
    }
}
