/*
 * Drives the portal's request endpoints over HTTP with PortalFactory clients signed in as
 * different directory users. It checks each result three ways: the JSON responses, the AppRequest
 * rows read back from AppDbContext, and the groups and mail recorded in CloudStandInHost.State.
 * LicenceGateTests posts requests without first setting up an app and expects a licence refusal.
 * RequestsTests sets up an app through AppWithWorkflow and then takes one request through
 * creation, its approval stages, rejection, deletion or an admin retry. CloudStandInHost.State is
 * static and outlives any one test, so any change a test makes to its users or groups is undone
 * straight after use.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

/// <summary>
/// Under IClassFixture this class gets its own PortalFactory instance, separate from the one
/// RequestsTests uses. It posts requests without calling AppWithWorkflow first.
/// </summary>
public class LicenceGateTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public LicenceGateTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task Requests_AreRefused_WhileTheLicenceServerRefuses()
    {
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        // The single and bulk endpoints are both checked, so each one must apply the licence gate
        // and not just one of them.
        var single = await user.PostAsJsonAsync("/api/requests", new { appId = "m0000000-0000-0000-0000-000000000001" });
        var bulk = await user.PostAsJsonAsync("/api/requests/bulk", new { appIds = new[] { "m0000000-0000-0000-0000-000000000001" } });

        foreach (var response in new[] { single, bulk })
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            // GetProperty throws when licenseIssue is absent, so a 503 body without the flag also
            // fails the test, not only a false flag.
            Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("licenseIssue").GetBoolean());
        }
    }
}

/// <summary>
/// The request jobs behind the licence gate: each test stores licence data of its own.
/// </summary>
public class RequestsTests : IClassFixture<PortalFactory>
{
    /// <summary>
    /// The first test expects this id as the manager-stage approver of bob's request, so the
    /// directory data makes carol bob's manager. The workflow test uses it as a Linear stage
    /// approver.
    /// </summary>
    private const string CarolId = "a0000000-0000-0000-0000-000000000002";
    private readonly PortalFactory _factory;

    public RequestsTests(PortalFactory factory) => _factory = factory;

    /// <summary>
    /// Returns an admin client, the app id and the id of the group whose members list the tests
    /// read after a request completes, to see who was granted the app.
    /// </summary>
    private Task<(HttpClient Admin, string AppId, string GroupId)> AppWithWorkflow(string appId, object? workflow) =>
        _factory.AppWithWorkflow(appId, workflow);

    /// <summary>
    /// The status code is not checked. A refused post returns the error body, and the caller's
    /// later GetProperty("id") then throws.
    /// </summary>
    private async Task<JsonElement> Request(HttpClient user, string appId) =>
        await (await user.PostAsJsonAsync("/api/requests", new { appId, justification = "work" })).Content.ReadFromJsonAsync<JsonElement>();

    private async Task<AppRequest> Stored(string requestId)
    {
        AppRequest? request = null;
        // Each call opens a fresh scope and uses AsNoTracking, so it reads the rows as they stand
        // now and not an entity cached by an earlier read. SingleAsync throws if the id is not
        // stored.
        await _factory.InScope(async services => request = await services.GetRequiredService<AppDbContext>().AppRequests
            .Include(r => r.Approvals).AsNoTracking().SingleAsync(r => r.Id == requestId));
        // The null-forgiving operator relies on the callback passed to InScope having set request
        // by the time InScope completes.
        return request!;
    }

    /// <summary>
    /// Matches the recipient exactly and the subject by substring. Mail from earlier tests stays in
    /// the shared list, so true only shows that such a mail exists. A mail with no subject makes
    /// Contains throw.
    /// </summary>
    private static bool Mailed(string to, string subjectPart) =>
        CloudStandInHost.State.Mails.Any(m => (string?)m["to"] == to && ((string?)m["subject"])!.Contains(subjectPart));

    [Fact]
    public async Task ManagerThenLinearStage_AreApprovedInTurn_AndTheUserGetsTheApp()
    {
        var (_, appId, groupId) = await AppWithWorkflow("m0000000-0000-0000-0000-000000000001", new
        {
            requireManagerApproval = true,
            workflowType = "Linear",
            stages = new[] { new { approverUserId = CloudStandInHost.AliceId, approverEmail = "alice@contoso.test" } }
        });
        var bob = await _factory.CreateClient().SignedIn("bob@contoso.test");
        var carol = await _factory.CreateClient().SignedIn("carol@contoso.test");
        var alice = await _factory.CreateClient().SignedIn("alice@contoso.test");

        var id = (await Request(bob, appId)).GetProperty("id").GetString()!;
        var stored = await Stored(id);
        // The manager stage sorts before the Linear stage, so the stored order is Manager then
        // Linear, and the manager must act first.
        Assert.Equal(new[] { ApprovalStageType.Manager, ApprovalStageType.Linear }, stored.Approvals.OrderBy(a => a.StageOrder).Select(a => a.StageType));
        Assert.Equal(CarolId, stored.Approvals.Single(a => a.StageType == ApprovalStageType.Manager).ExpectedApproverUserId);
        Assert.True(Mailed("carol@contoso.test", "Approval Required"));

        // Alice is the Linear approver, but her stage is not open yet while carol's manager stage
        // is pending, so her approval gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await alice.PostAsJsonAsync($"/api/requests/{id}/approve", new { })).StatusCode);
        // The pattern `is var pending` always matches. It only lets the pending list be bound
        // inline so Contains can search carol's queue for this request.
        Assert.Contains(await carol.GetFromJsonAsync<JsonElement>("/api/requests/pending") is var pending ? pending.EnumerateArray() : default,
            r => r.GetProperty("id").GetString() == id);
        (await carol.PostAsJsonAsync($"/api/requests/{id}/approve", new { comments = "ok" })).EnsureSuccessStatusCode();
        // Approving the manager stage opens the next stage, and its approver, alice, is mailed.
        Assert.True(Mailed("alice@contoso.test", "Approval Required"));

        // The token used below was read before any approval, so the same ActionToken still works
        // after the manager stage is done. A wrong token gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await alice.PostAsync($"/api/actions/approve/{id}?token=wrong", null)).StatusCode);
        (await alice.PostAsync($"/api/actions/approve/{id}?token={stored.ActionToken}", null)).EnsureSuccessStatusCode();

        Assert.Equal(RequestStatus.Completed, (await Stored(id)).Status);
        // Completion adds bob's id to the app's group in the directory state, and only then is the
        // Approved mail sent to him.
        Assert.Contains(CloudStandInHost.BobId, CloudStandInHost.State.FindGroup(groupId)!["members"]!.AsArray().Select(m => (string?)m));
        Assert.True(Mailed("bob@contoso.test", "Approved"));
        var mine = await bob.GetFromJsonAsync<JsonElement>("/api/requests");
        Assert.Contains(mine.EnumerateArray(), r => r.GetProperty("id").GetString() == id);
        // Bob can find the request both in his own list and by fetching it by id.
        Assert.Equal(id, (await bob.GetFromJsonAsync<JsonElement>($"/api/requests/{id}")).GetProperty("id").GetString());
    }

    [Fact]
    public async Task Rejection_EndsTheWorkflow_WithAMail()
    {
        var (_, appId, _) = await AppWithWorkflow("m0000000-0000-0000-0000-000000000002", new
        {
            requireManagerApproval = false,
            workflowType = "Pooled",
            stages = new object[]
            {
                new { approverGroupId = CloudStandInHost.ApproverGroupId, approverGroupName = "App Approvers" },
                new { approverGroupId = CloudStandInHost.AdminGroupId, approverGroupName = "Portal Admins" }
            }
        });
        var bob = await _factory.CreateClient().SignedIn("bob@contoso.test");
        var carol = await _factory.CreateClient().SignedIn("carol@contoso.test");

        // An approver whose address the mail service refuses keeps no other approver from theirs.
        var eve = new JsonObject { ["id"] = "a-eve", ["displayName"] = "Eve", ["mail"] = "eve", ["roles"] = new JsonArray() };
        var approvers = CloudStandInHost.State.FindGroup(CloudStandInHost.ApproverGroupId)!["members"]!.AsArray();
        CloudStandInHost.State.Users.Add(eve);
        approvers.Insert(0, "a-eve");
        // Only mail sent after this count is searched, which keeps carol's mail from earlier tests
        // from satisfying the check.
        var mailsBefore = CloudStandInHost.State.Mails.Count;
        var id = (await Request(bob, appId)).GetProperty("id").GetString()!;
        // Eve is removed again at once because the group and user lists belong to the shared
        // static state that later tests read.
        approvers.RemoveAt(0);
        CloudStandInHost.State.Users.Remove(eve);
        Assert.Contains(CloudStandInHost.State.Mails.Skip(mailsBefore), m => (string?)m["to"] == "carol@contoso.test" && ((string?)m["subject"])!.Contains("Approval Required"));
        // Bob already has an open request for this app, so a second request for it gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await bob.PostAsJsonAsync("/api/requests", new { appId })).StatusCode);
        var token = (await Stored(id)).ActionToken;
        (await carol.PostAsJsonAsync($"/api/actions/reject/{id}?token={token}", new { reason = "Not needed" })).EnsureSuccessStatusCode();

        var stored = await Stored(id);
        Assert.Equal(RequestStatus.Rejected, stored.Status);
        // The stage with order 1 stays Pending: rejection ends the request without moving later
        // stages along.
        Assert.Equal(ApprovalStatus.Pending, stored.Approvals.Single(a => a.StageOrder == 1).Status);
        Assert.True(Mailed("bob@contoso.test", "Rejected"));
        // A rejected request can no longer be approved, even by a member of its approver group.
        Assert.Equal(HttpStatusCode.BadRequest, (await carol.PostAsJsonAsync($"/api/requests/{id}/approve", new { })).StatusCode);
    }

    [Fact]
    public async Task StageWhoseConditionFails_IsSkipped()
    {
        var (_, appId, _) = await AppWithWorkflow("m0000000-0000-0000-0000-000000000002", new
        {
            requireManagerApproval = false,
            workflowType = "Pooled",
            stages = new object[]
            {
                new
                {
                    // The first stage applies only when the requester's department equals Finance.
                    // Bob's request does not meet that, so no approval row is created for this
                    // stage.
                    approverGroupId = CloudStandInHost.ApproverGroupId, hasConditions = true,
                    conditions = new[] { new { type = "RequesterDepartment", @operator = "Equals", value = "Finance" } }
                },
                new { approverGroupId = CloudStandInHost.AdminGroupId }
            }
        });
        var bob = await _factory.CreateClient().SignedIn("bob@contoso.test");

        var id = (await Request(bob, appId)).GetProperty("id").GetString()!;

        // Assert.Single shows that the skipped stage leaves no row at all, not a row marked
        // skipped. The remaining row belongs to the admin group stage.
        var approval = Assert.Single((await Stored(id)).Approvals);
        Assert.Equal(CloudStandInHost.AdminGroupId, approval.GroupId);
        (await bob.DeleteAsync($"/api/requests/{id}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task OnBehalfRequests_NeedTheAdminOrOnBehalfGroup()
    {
        var (_, appId, _) = await AppWithWorkflow("m0000000-0000-0000-0000-000000000001", new
        {
            requireManagerApproval = false, workflowType = "Pooled",
            stages = new[] { new { approverGroupId = CloudStandInHost.ApproverGroupId } }
        });
        var bob = await _factory.CreateClient().SignedIn("bob@contoso.test");
        var alice = await _factory.CreateClient().SignedIn("alice@contoso.test");
        // Dave's id and address are the target. The caller is still the signed-in client, who must
        // be allowed to request on someone else's behalf.
        var onBehalf = new { appId, onBehalfOfUserId = "a0000000-0000-0000-0000-000000000004", onBehalfOfEmail = "dave@contoso.test" };

        // Bob is not in the admin or on-behalf group, so the check endpoint reports false and his
        // on-behalf post gets 403.
        Assert.False((await bob.GetFromJsonAsync<JsonElement>("/api/requests/can-request-on-behalf")).GetProperty("canRequestOnBehalf").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.PostAsJsonAsync("/api/requests", onBehalf)).StatusCode);
        var created = await (await alice.PostAsJsonAsync("/api/requests", onBehalf)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("dave@contoso.test", created.GetProperty("requestedOnBehalfOfEmail").GetString());
        // Alice created the request, and bob, who is neither its creator nor an admin, is
        // forbidden from deleting it.
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.DeleteAsync($"/api/requests/{created.GetProperty("id").GetString()}")).StatusCode);
        (await alice.DeleteAsync($"/api/requests/{created.GetProperty("id").GetString()}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task FailedRequest_IsRetriedByAnAdmin()
    {
        // A null workflow means the app has no approval stages. The Failed request below is
        // written straight into the database, not posted.
        var (admin, appId, groupId) = await AppWithWorkflow("m0000000-0000-0000-0000-000000000002", null);
        var request = new AppRequest { AppId = appId, UserId = "a0000000-0000-0000-0000-000000000004", UserEmail = "dave@contoso.test", Status = RequestStatus.Failed };
        await _factory.InScope(async services =>
        {
            var db = services.GetRequiredService<AppDbContext>();
            db.AppRequests.Add(request);
            await db.SaveChangesAsync();
        });

        // request.Id is read after SaveChangesAsync, so it holds the id the entity has once it is
        // stored. Only the admin client may call retry.
        var retried = await (await admin.PostAsync($"/api/requests/{request.Id}/retry", null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(retried.GetProperty("success").GetBoolean());
        Assert.Equal(RequestStatus.Completed, (await Stored(request.Id)).Status);
        // A successful retry both marks the request Completed and adds dave's id to the app's
        // group.
        Assert.Contains("a0000000-0000-0000-0000-000000000004", CloudStandInHost.State.FindGroup(groupId)!["members"]!.AsArray().Select(m => (string?)m));
    }

    [Fact]
    public async Task Workflow_IsWritten_Read_Replaced_AndDeleted()
    {
        var (admin, appId, _) = await AppWithWorkflow("m0000000-0000-0000-0000-000000000001", new
        {
            requireManagerApproval = true, workflowType = "Linear",
            stages = new[] { new { approverUserId = CarolId, approverEmail = "carol@contoso.test" } }
        });
        var workflow = await admin.GetFromJsonAsync<JsonElement>($"/api/apps/{appId}/approval-workflow");
        Assert.Equal("Linear", workflow.GetProperty("workflowType").GetString());
        Assert.Equal(CarolId, workflow.GetProperty("stages")[0].GetProperty("approverUserId").GetString());

        (await admin.PutAsJsonAsync($"/api/apps/{appId}/approval-workflow", new
        {
            requireManagerApproval = false, workflowType = "Pooled",
            stages = new[] { new { approverGroupId = CloudStandInHost.ApproverGroupId, approverUserId = CarolId } }
        })).EnsureSuccessStatusCode();
        workflow = await admin.GetFromJsonAsync<JsonElement>($"/api/apps/{appId}/approval-workflow");
        Assert.Equal("Pooled", workflow.GetProperty("workflowType").GetString());
        // The stage was sent with both a group and a user. Under Pooled the user id comes back
        // null, so only the group is kept.
        Assert.Equal(JsonValueKind.Null, workflow.GetProperty("stages")[0].GetProperty("approverUserId").ValueKind);

        (await admin.DeleteAsync($"/api/apps/{appId}/approval-workflow")).EnsureSuccessStatusCode();
        // After deletion the GET still succeeds and returns an empty stages array, not a 404.
        Assert.Equal(0, (await admin.GetFromJsonAsync<JsonElement>($"/api/apps/{appId}/approval-workflow")).GetProperty("stages").GetArrayLength());
    }
}
