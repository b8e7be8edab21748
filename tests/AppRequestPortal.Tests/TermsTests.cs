/*
 * Runs the terms of use and the vendor EULA through their full lifecycles with alice as admin and
 * bob as user. Terms are created as drafts, edited, published, accepted by the user and listed
 * with their acceptances. Active terms cannot be deleted. The vendor EULA can be accepted only by
 * an admin, and its status is then readable without sign-in.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace AppRequestPortal.Tests;

public class TermsTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public TermsTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task Terms_AreWritten_Edited_Published_Accepted_AndDeletedWhenInactive()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        var created = await (await admin.PostAsJsonAsync("/api/terms", new { version = "2.0", title = "Terms", content = "Be nice." }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var id = created.GetProperty("id").GetString();
        // The PUT sends only content, and the reply carries the new text.
        var edited = await (await admin.PutAsJsonAsync($"/api/terms/{id}", new { content = "Be very nice." }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Be very nice.", edited.GetProperty("content").GetString());
        // Listing all terms is admin only, even though bob can read the status and current terms.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/terms")).StatusCode);

        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync($"/api/terms/{id}/publish", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/terms/none/publish", null)).StatusCode);
        (await admin.PostAsync($"/api/terms/{id}/publish", null)).EnsureSuccessStatusCode();

        var status = await user.GetFromJsonAsync<JsonElement>("/api/terms/status");
        // After publishing, bob has not accepted yet, so requiresAcceptance is true until he
        // accepts.
        Assert.True(status.GetProperty("requiresAcceptance").GetBoolean());
        (await user.PostAsync("/api/terms/accept", null)).EnsureSuccessStatusCode();
        status = await user.GetFromJsonAsync<JsonElement>("/api/terms/status");
        Assert.True(status.GetProperty("hasAccepted").GetBoolean());
        var current = await user.GetFromJsonAsync<JsonElement>("/api/terms/current");
        Assert.Equal(id, current.GetProperty("terms").GetProperty("id").GetString());
        var acceptances = await admin.GetFromJsonAsync<JsonElement>($"/api/terms/{id}/acceptances");
        // Bob's acceptance is recorded against this terms id and is the first in its list.
        Assert.Equal(CloudStandInHost.BobId, acceptances.GetProperty("acceptances")[0].GetProperty("userId").GetString());

        // The published terms are active, so deleting them gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/terms/{id}")).StatusCode);
        var draft = await (await admin.PostAsJsonAsync("/api/terms", new { version = "3.0", content = "Draft" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        (await admin.DeleteAsync($"/api/terms/{draft.GetProperty("id").GetString()}")).EnsureSuccessStatusCode();
        var next = await (await admin.PostAsJsonAsync("/api/terms", new { version = "4.0", content = "Be kind." }))
            .Content.ReadFromJsonAsync<JsonElement>();
        (await admin.PostAsync($"/api/terms/{next.GetProperty("id").GetString()}/publish", null)).EnsureSuccessStatusCode();
        var all = (await admin.GetFromJsonAsync<JsonElement>("/api/terms")).EnumerateArray().ToList();
        // Two terms remain: 2.0 and 4.0. The 3.0 draft is gone, and publishing 4.0 leaves it as
        // the only active version.
        Assert.Equal(2, all.Count);
        Assert.Equal(next.GetProperty("id").GetString(), all.Single(t => t.GetProperty("isActive").GetBoolean()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task VendorEula_IsAcceptedByAnAdminOnly()
    {
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");

        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/api/vendorlicense/accept", null)).StatusCode);
        (await admin.PostAsync("/api/vendorlicense/accept", null)).EnsureSuccessStatusCode();

        // The status is read by a client that is not signed in, and it names alice as the admin
        // who accepted.
        var status = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/vendorlicense/status");
        Assert.True(status.GetProperty("isAccepted").GetBoolean());
        Assert.Equal("alice@contoso.test", status.GetProperty("acceptedByEmail").GetString());
    }
}
