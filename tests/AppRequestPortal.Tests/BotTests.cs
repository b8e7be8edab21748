using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

/// <summary>
/// The portal with the Teams bot configured, its Bot Connector at the cloud stand-in.
/// </summary>
public class BotFactory : PortalFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("TeamsBot:DefaultServiceUrl", $"{CloudStandInHost.Url}/botconnector/");
    }
}

public class BotTests : IClassFixture<BotFactory>
{
    private readonly BotFactory _factory;

    public BotTests(BotFactory factory) => _factory = factory;

    /// <summary>
    /// Builds a Teams message activity with a fresh id. The user string serves as the name and AAD
    /// object id and, behind the "29:" prefix, as the sender id. Top-level properties of extra are
    /// then added to it, replacing any with the same name.
    /// </summary>
    private Task Post(string type, string user, string conversation, object? extra = null)
    {
        var activity = JsonSerializer.SerializeToNode(new
        {
            type, id = Guid.NewGuid().ToString(), channelId = "msteams", serviceUrl = $"{CloudStandInHost.Url}/botconnector/",
            from = new { id = $"29:{user}", name = user, aadObjectId = user }, recipient = new { id = "28:bot" }, conversation = new { id = conversation }
        })!.AsObject();
        // ToList takes a copy before enumerating, and DeepClone is needed because a JsonNode
        // already attached to one parent cannot be added to another.
        foreach (var (key, value) in JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject().ToList())
        {
            activity[key] = value?.DeepClone();
        }
        // The returned task faults when the portal answers with a non-success status.
        return _factory.CreateClient().PostAsync("/api/messages", JsonContent.Create(activity)).ContinueWith(t => t.Result.EnsureSuccessStatusCode());
    }

    private static List<JsonNode> PostedTo(string conversation) =>
        CloudStandInHost.State.BotActivities.Where(a => (string?)a["conversationId"] == conversation).Select(a => a["activity"]!).ToList();

    /// <summary>
    /// Returns null when no reference is stored for the user. SingleOrDefaultAsync throws if more
    /// than one reference matches.
    /// </summary>
    private async Task<string?> StoredConversation(string userId)
    {
        string? conversation = null;
        await _factory.InScope(async services => conversation = (await services.GetRequiredService<AppDbContext>()
            .BotConversationReferences.SingleOrDefaultAsync(r => r.UserId == userId))?.ConversationId);
        return conversation;
    }

    [Fact]
    public async Task Bot_StoresConversations_Replies_AndForgetsThemWhenRemoved()
    {
        // The bot is reached three ways: installed by a user, added to a conversation, and sent a
        // plain message.
        await Post("installationUpdate", "user-install", "conv-install", new { action = "add" });
        await Post("conversationUpdate", "user-added", "conv-added", new { membersAdded = new[] { new { id = "28:bot" } } });
        await Post("message", "user-added", "conv-added", new { text = "hi" });

        Assert.Equal("conv-install", await StoredConversation("user-install"));
        // Installation produces exactly one send in that conversation, a greeting.
        Assert.Contains("Hello!", (string?)Assert.Single(PostedTo("conv-install"))["text"]);
        Assert.Equal(2, PostedTo("conv-added").Count);
        // The second send in conv-added is addressed to the sender's "29:" id.
        Assert.Equal("29:user-added", (string?)PostedTo("conv-added")[1]["recipient"]!["id"]);

        await Post("installationUpdate", "user-install", "conv-install", new { action = "remove" });
        // Removing the installation deletes the stored conversation reference.
        Assert.Null(await StoredConversation("user-install"));
    }

    [Fact]
    public async Task TeamsTest_SendsACardToTheAdminsConversation()
    {
        // alice messages the bot first, so a stored conversation exists for her before the test
        // send.
        await Post("message", CloudStandInHost.AliceId, "conv-alice", new { text = "hi" });
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");

        (await admin.PostAsync("/api/settings/teams/test", null)).EnsureSuccessStatusCode();

        Assert.Equal("application/vnd.microsoft.card.adaptive", (string?)PostedTo("conv-alice").Last()["attachments"]![0]!["contentType"]);
    }

    [Fact]
    public async Task ApprovalCards_GoToApprovers_AndTheRequester_InConversationsCreatedForThem()
    {
        // An Intune app of this test's own, so its group (named after the app) is no other test's.
        CloudStandInHost.State.MobileApps.Add(new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.webApp", ["id"] = "bot-test-app", ["displayName"] = "Bot Test App", ["appUrl"] = "https://app.test"
        });
        // A pooled workflow with one stage for the approver group and no manager approval.
        var (admin, appId, _) = await _factory.AppWithWorkflow("bot-test-app", new
        {
            requireManagerApproval = false, workflowType = "Pooled",
            stages = new[] { new { approverGroupId = CloudStandInHost.ApproverGroupId } }
        });
        var settings = await admin.GetFromJsonAsync<Dictionary<string, JsonElement>>("/api/settings");
        settings!["teamsBotEnabled"] = JsonSerializer.SerializeToElement(true);
        (await admin.PutAsJsonAsync("/api/settings", settings)).EnsureSuccessStatusCode();
        var carol = await _factory.CreateClient().SignedIn("carol@contoso.test");
        var bob = await _factory.CreateClient().SignedIn("bob@contoso.test");

        var request = await (await bob.PostAsJsonAsync("/api/requests", new { appId })).Content.ReadFromJsonAsync<JsonElement>();
        // The test never posted as this user, so any conversation found here was created by the
        // portal when the request was made.
        var carolConversation = await StoredConversation("a0000000-0000-0000-0000-000000000002");
        Assert.NotNull(carolConversation);
        Assert.Contains("Approval Required", PostedTo(carolConversation!).Single().ToJsonString());

        (await carol.PostAsJsonAsync($"/api/requests/{request.GetProperty("id").GetString()}/approve", new { })).EnsureSuccessStatusCode();
        var bobConversation = await StoredConversation(CloudStandInHost.BobId);
        // The last send in bob's conversation carries the approval.
        Assert.Contains("Approved", PostedTo(bobConversation!).Last().ToJsonString());
    }
}
