using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace AppRequestPortal.Tests;

public class AuditTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public AuditTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task Suggestion_MailsTheAdminGroup_AndIsAudited()
    {
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");

        (await user.PostAsJsonAsync("/api/appsuggestions", new { appName = "Inkscape", publisher = "Inkscape Project" }))
            .EnsureSuccessStatusCode();

        Assert.Contains(CloudStandInHost.State.Mails, m => (string?)m["to"] == "alice@contoso.test" && ((string?)m["subject"])!.Contains("Inkscape"));

        // search is lower-case and userEmail upper-case, yet the one entry is still found, and it
        // returns the email in lower case.
        var logs = await admin.GetFromJsonAsync<JsonElement>("/api/audit?action=App.Suggested&search=inkscape&userEmail=BOB@contoso.test");
        var entry = Assert.Single(logs.GetProperty("logs").EnumerateArray());
        Assert.Equal("bob@contoso.test", entry.GetProperty("userEmail").GetString());
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>("/api/audit?action=Request.Created")).GetProperty("logs").EnumerateArray());
        Assert.Contains("App.Suggested", await admin.GetStringAsync("/api/audit/actions"));
        Assert.Contains("AppSuggestion", await admin.GetStringAsync("/api/audit/entity-types"));
        var csv = await admin.GetStringAsync("/api/audit/export?action=App.Suggested");
        // The CSV starts with a header row in this column order, and field values are written in
        // double quotes.
        Assert.StartsWith("Timestamp,User Email,Action", csv);
        Assert.Contains("\"Inkscape\"", csv);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/audit")).StatusCode);
    }
}
