/*
 * Checks who may reach the admin endpoints and how settings, directory lookups and categories
 * behave through them. Alice is signed in as a member of the admin group and bob as an ordinary
 * user. NoAdminGroupFactory starts a second host with no admin group or agent key configured, to
 * show what stays closed then. The other tests save settings, search the directory, create groups
 * and manage categories, and check each result through a later GET, the settings service or
 * CloudStandInHost.State.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AppRequestPortal.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

public class SettingsTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public SettingsTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task AdminGroupMember_IsLetIn_AndOthersAreForbidden()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/settings")).StatusCode);
        // The same route gives alice 200 and bob 403, so the refusal comes from group membership,
        // not from sign-in.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/settings")).StatusCode);
    }

    [Fact]
    public async Task WithNoAdminGroupOrAgentKeyConfigured_OnlySettingsAreOpenToAnySignedInUser()
    {
        // This host is separate from the class fixture and is disposed when the test ends, so its
        // empty configuration does not reach other tests.
        using var factory = new NoAdminGroupFactory();
        var user = await factory.CreateClient().SignedIn("bob@contoso.test");

        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("/api/settings")).StatusCode);
        // With no admin group set, settings open up to any signed-in user so an admin group can be
        // chosen. Every other admin route in this list stays forbidden.
        foreach (var adminOnly in new[] { "/api/terms", "/api/reports/summary", "/api/apps/admin", "/api/packaging/jobs", "/api/winget/updates/tracked" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync(adminOnly)).StatusCode);
        }
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/api/requests/any/retry", null)).StatusCode);
        // The body is a minimal multipart form: one byte under the field name file, with the file
        // name x.msi.
        var msi = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "x.msi" } };
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/api/admin/app-upload/inspect", msi)).StatusCode);

        var anonymous = factory.CreateClient();
        // With no agent key configured, the packaging job callbacks refuse callers who are not
        // signed in with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PutAsJsonAsync("/api/packaging/jobs/any/status", new { status = "Packaging" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/api/packaging/jobs/any/complete", new ByteArrayContent(new byte[] { 1 }))).StatusCode);
    }

    [Fact]
    public async Task Settings_RoundTrip()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        // The settings are read as a dictionary so that only three keys change and every other
        // value is sent back as it was read.
        var settings = await admin.GetFromJsonAsync<Dictionary<string, JsonElement>>("/api/settings");
        settings!["companyName"] = JsonSerializer.SerializeToElement("Contoso");
        settings["maxFeaturedApps"] = JsonSerializer.SerializeToElement(7);
        settings["gitHubPersonalAccessToken"] = JsonSerializer.SerializeToElement("ghp_secret");

        (await admin.PutAsJsonAsync("/api/settings", settings)).EnsureSuccessStatusCode();
        var saved = await admin.GetFromJsonAsync<JsonElement>("/api/settings");
        // The token is stored but never sent back, and sending back what came keeps it.
        Assert.DoesNotContain("ghp_secret", saved.GetRawText());
        (await admin.PutAsJsonAsync("/api/settings", saved)).EnsureSuccessStatusCode();
        await _factory.InScope(async services =>
            Assert.Equal("ghp_secret", (await services.GetRequiredService<IPortalSettingsService>().GetSettingsAsync()).GitHubPersonalAccessToken));

        Assert.Equal("Contoso", saved.GetProperty("companyName").GetString());
        Assert.Equal(7, saved.GetProperty("maxFeaturedApps").GetInt32());
        // The admin group id survives both saves unchanged, so alice keeps her admin access.
        Assert.Equal(CloudStandInHost.AdminGroupId, saved.GetProperty("adminGroupId").GetString());
    }

    [Fact]
    public async Task Directory_IsSearched_AndGroupsAreCreatedThere()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");

        var groups = await admin.GetFromJsonAsync<JsonElement>("/api/settings/groups?search=Approvers");
        // The first group found for "Approvers" is CloudStandInHost.ApproverGroupId.
        Assert.Equal(CloudStandInHost.ApproverGroupId, groups[0].GetProperty("id").GetString());
        var users = await admin.GetFromJsonAsync<JsonElement>("/api/settings/users?search=bob");
        // The user search for "bob" finds exactly one user.
        Assert.Equal(CloudStandInHost.BobId, Assert.Single(users.EnumerateArray()).GetProperty("id").GetString());
        var bob = await admin.GetFromJsonAsync<JsonElement>($"/api/settings/users/{CloudStandInHost.BobId}");
        Assert.Equal("bob@contoso.test", bob.GetProperty("email").GetString());
        // A user id the directory does not know gives 404, not an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/settings/users/nobody")).StatusCode);

        var created = await admin.PostAsJsonAsync("/api/settings/groups",
            new { displayName = "Visio Users", description = "Visio", mailEnabled = false, securityEnabled = true });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // The new group is created in CloudStandInHost.State.Groups and not only in the portal
        // database.
        Assert.Contains(CloudStandInHost.State.Groups, g => (string?)g["id"] == id && (string?)g["displayName"] == "Visio Users");
    }

    [Fact]
    public async Task Categories_AreAdded_Listed_AndDeleted()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");

        (await admin.PostAsJsonAsync("/api/settings/categories", new[] { new { categoryName = "Design", color = "#f00", icon = "brush" } }))
            .EnsureSuccessStatusCode();
        var categories = await admin.GetFromJsonAsync<JsonElement>("/api/settings/categories");
        Assert.Contains(categories.EnumerateArray(), c => c.GetProperty("categoryName").GetString() == "Design");

        (await admin.DeleteAsync("/api/settings/categories/Design")).EnsureSuccessStatusCode();
        categories = await admin.GetFromJsonAsync<JsonElement>("/api/settings/categories");
        Assert.DoesNotContain(categories.EnumerateArray(), c => c.GetProperty("categoryName").GetString() == "Design");
    }
}
