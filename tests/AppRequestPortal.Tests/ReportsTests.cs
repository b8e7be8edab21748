/*
 * Checks the reports API against three requests that Data stores once in its constructor. It
 * blocks on InScope there because a constructor can't await. Every test in the class shares that
 * one factory and its database, so each expected count follows from the seeded rows: three
 * requests in all, two of them for the first app. Admin clients read JSON summaries and CSV
 * exports, and a signed-in non-admin client is refused on each listed route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

/// <summary>
/// Reports over requests the test stores: two for 7-Zip (one completed and installed, one
/// rejected) and one pending for Company Portal.
/// </summary>
public class ReportsTests : IClassFixture<ReportsTests.Data>
{
    public class Data : PortalFactory
    {
        public const string SevenZip = "m0000000-0000-0000-0000-000000000001";
        public const string CompletedId = "r-completed";

        public Data()
        {
            // GetAwaiter().GetResult() blocks until the rows are saved, so they exist before the
            // fixture reaches any test.
            InScope(async services =>
            {
                var db = services.GetRequiredService<AppDbContext>();
                db.Apps.Add(new App { Id = SevenZip, IntuneAppId = SevenZip, DisplayName = "7-Zip", Publisher = "Igor Pavlov", RequiresApproval = true });
                db.Apps.Add(new App { Id = "app-portal", IntuneAppId = "app-portal", DisplayName = "Company Portal" });
                // The request is made five hours ago and completed one hour ago. That four-hour
                // span is the averageApprovalTimeHours of 4.0 asserted below.
                var completed = new AppRequest
                {
                    Id = CompletedId, AppId = SevenZip, UserId = CloudStandInHost.BobId, UserEmail = "bob@contoso.test", UserDisplayName = "Bob User",
                    Status = RequestStatus.Completed, InstallStatus = InstallStatus.Installed, RequestedDate = DateTime.UtcNow.AddHours(-5),
                    CompletedDate = DateTime.UtcNow.AddHours(-1), ReviewedBy = "Carol Approver", ReviewerEmail = "carol@contoso.test", Justification = "zip files"
                };
                completed.Approvals.Add(new RequestApproval
                {
                    StageType = ApprovalStageType.Pooled, Status = ApprovalStatus.Approved, ApprovedByEmail = "carol@contoso.test",
                    ApprovedByDisplayName = "Carol Approver", DecisionDate = DateTime.UtcNow.AddHours(-1), Comments = "ok"
                });
                db.AppRequests.Add(completed);
                // This is the only rejected request and the only row with a rejection reason,
                // which the approval report and the all-requests export show.
                db.AppRequests.Add(new AppRequest
                {
                    AppId = SevenZip, UserId = "a0000000-0000-0000-0000-000000000004", UserEmail = "dave@contoso.test", UserDisplayName = "Dave Designer",
                    Status = RequestStatus.Rejected, ReviewedDate = DateTime.UtcNow, RejectedReason = "Not needed", InstallStatus = InstallStatus.NotApplicable
                });
                // The one pending request, with its install pending, is the one submitted request
                // and one of the two install-status items.
                db.AppRequests.Add(new AppRequest
                {
                    AppId = "app-portal", UserId = CloudStandInHost.BobId, UserEmail = "bob@contoso.test", UserDisplayName = "Bob User",
                    Status = RequestStatus.Pending, InstallStatus = InstallStatus.PendingInstall
                });
                await db.SaveChangesAsync();
            }).GetAwaiter().GetResult();
        }
    }

    private readonly Data _factory;

    public ReportsTests(Data factory) => _factory = factory;

    private Task<HttpClient> Admin() => _factory.CreateClient().SignedIn("alice@contoso.test");

    [Fact]
    public void EveryRoute_IsAnsweredByOneMethod()
    {
        // Builds one "METHODS pattern" string per route endpoint. An endpoint with no HTTP method
        // metadata gets an empty method list, which leaves a leading space before the pattern.
        var routes = _factory.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Select(e => $"{string.Join(",", e.Metadata.GetMetadata<Microsoft.AspNetCore.Routing.HttpMethodMetadata>()?.HttpMethods ?? [])} {e.RoutePattern.RawText}")
            .ToList();

        // Any string that appears twice means two actions answer the same method and pattern, and
        // the failure lists those keys.
        Assert.Empty(routes.GroupBy(r => r).Where(g => g.Count() > 1).Select(g => g.Key));
        Assert.Contains("GET api/Reports/approvals", routes);
        Assert.Contains("GET api/Reports/approval-report", routes);
    }

    [Fact]
    public async Task Reports_AreForAdminsOnly()
    {
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        // The user is signed in but not an admin, so each route must answer 403 rather than 401.
        foreach (var route in new[] { "summary", "trending", "roi", "approvals", "export/all-requests", $"by-app/{Data.SevenZip}", "status-summary" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync($"/api/reports/{route}")).StatusCode);
        }
    }

    [Fact]
    public async Task Summary_CountsRequestsAndInstalls()
    {
        var summary = await (await Admin()).GetFromJsonAsync<JsonElement>("/api/reports/summary");

        Assert.Equal(3, summary.GetProperty("totalRequests").GetInt32());
        Assert.Equal(1, summary.GetProperty("pendingRequests").GetInt32());
        // Only the completed request, finished an hour ago, counts among the last 30 days'
        // completions.
        Assert.Equal(1, summary.GetProperty("last30DaysCompleted").GetInt32());
        Assert.Equal(1, summary.GetProperty("completedInstalled").GetInt32());
        Assert.Equal(31, summary.GetProperty("dailyRequests").GetArrayLength());
        var status = await (await Admin()).GetFromJsonAsync<JsonElement>("/api/reports/status-summary");
        Assert.Equal(1, status.GetProperty("submitted").GetInt32());
    }

    [Fact]
    public async Task Trending_GivesDailyPointsTopAppsAndDistributions()
    {
        var admin = await Admin();
        // A request for 3 days comes back as 7 days with 8 points, one per day with both end days
        // included. All 3 seeded requests fall inside that range.
        var trending = await admin.GetFromJsonAsync<JsonElement>("/api/reports/trending?days=3");

        Assert.Equal(7, trending.GetProperty("days").GetInt32());
        Assert.Equal(8, trending.GetProperty("dataPoints").GetArrayLength());
        Assert.Equal(3, trending.GetProperty("dataPoints").EnumerateArray().Sum(p => p.GetProperty("requested").GetInt32()));
        // The app with two requests leads topApps, and limit=1 keeps only that entry, with
        // requestCount 2.
        Assert.Equal("7-Zip", trending.GetProperty("topApps")[0].GetProperty("appName").GetString());
        Assert.Equal(1, trending.GetProperty("statusDistribution").GetProperty("rejected").GetInt32());
        var top = await admin.GetFromJsonAsync<JsonElement>("/api/reports/top-apps?limit=1");
        Assert.Equal(2, Assert.Single(top.EnumerateArray()).GetProperty("requestCount").GetInt32());
    }

    [Fact]
    public async Task InstallStatus_ListsRequestsWithAnInstall()
    {
        var install = await (await Admin()).GetFromJsonAsync<JsonElement>("/api/reports/install-status");

        Assert.Equal(1, install.GetProperty("installed").GetInt32());
        Assert.Equal(1, install.GetProperty("pendingInstall").GetInt32());
        // The two recent items are the installed request and the pending-install request; the
        // rejected request has InstallStatus NotApplicable and is left out.
        Assert.Equal(2, install.GetProperty("recentItems").GetArrayLength());
    }

    [Fact]
    public async Task Approvals_AreReportedAsJsonAndCsv()
    {
        var admin = await Admin();

        var report = await admin.GetFromJsonAsync<JsonElement>("/api/reports/approval-report");
        Assert.Equal("carol@contoso.test", report.GetProperty("topApprovers")[0].GetProperty("approverEmail").GetString());
        Assert.Equal("Not needed", report.GetProperty("rejectionReasons")[0].GetProperty("reason").GetString());
        // The completed request took 5 − 1 = 4 hours from request to completion; the value is
        // compared to one decimal place.
        Assert.Equal(4.0, report.GetProperty("averageApprovalTimeHours").GetDouble(), 1);
        var activity = await admin.GetStringAsync("/api/reports/approvals");
        // Each activity line joins app, requester, approver and decision, taken from the completed
        // request's pooled approval.
        Assert.Contains("7-Zip,Bob User,bob@contoso.test,Carol Approver,carol@contoso.test,Approved", activity);
        var export = await admin.GetStringAsync("/api/reports/export/approvals");
        Assert.Contains($"\"{Data.CompletedId}\"", export);
        Assert.Contains("\"Approved\"", export);
        // The rejected request has no approval record, so its requester never appears in the
        // approvals export.
        Assert.DoesNotContain("Dave", export);
    }

    [Fact]
    public async Task PerApp_ReportsAndExports()
    {
        var admin = await Admin();

        var app = await admin.GetFromJsonAsync<JsonElement>($"/api/reports/by-app/{Data.SevenZip}");
        Assert.Equal(2, app.GetProperty("totalRequests").GetInt32());
        Assert.Equal(1, app.GetProperty("rejected").GetInt32());
        var apps = await admin.GetFromJsonAsync<JsonElement>("/api/reports/apps?onlyWithRequests=true");
        // onlyWithRequests drops apps that have no requests; the first remaining entry has 2.
        Assert.Equal(2, apps[0].GetProperty("requestCount").GetInt32());
        Assert.Contains("Carol Approver", await admin.GetStringAsync($"/api/reports/export/by-app/{Data.SevenZip}"));
        var requests = await admin.GetStringAsync($"/api/reports/requests/{Data.SevenZip}");
        Assert.Contains("# Total Requests: 2", requests);
        foreach (var route in new[] { "export/apps", "export/apps-summary" })
        {
            var csv = await admin.GetStringAsync($"/api/reports/{route}");
            Assert.StartsWith("App ID,App Name,Publisher,Requires Approval,Total Requests,Completed,Pending,Rejected,Failed,Completion Rate", csv);
            // Both CSV routes give the same header and row. The completion rate is 1 completed out
            // of 2 requests = 50%, and the counts are quoted while the name and publisher are not.
            Assert.Contains($"\"{Data.SevenZip}\",7-Zip,Igor Pavlov,\"True\",\"2\",\"1\",\"0\",\"1\",\"0\",\"50%\"", csv);
        }
    }

    [Fact]
    public async Task PerUser_ReportsWithDirectoryDetails()
    {
        var admin = await Admin();

        // This user has two stored requests, one completed and one pending. The office location
        // and manager come from the directory user on the CloudStandInHost server, not from the
        // database.
        var user = await admin.GetFromJsonAsync<JsonElement>($"/api/reports/by-user/{CloudStandInHost.BobId}");
        Assert.Equal(2, user.GetProperty("totalRequests").GetInt32());
        Assert.Equal("Branch 7", user.GetProperty("officeLocation").GetString());
        Assert.Equal("Carol Approver", user.GetProperty("managerDisplayName").GetString());
        // A search on part of a name must match exactly one directory user.
        var found = await admin.GetFromJsonAsync<JsonElement>("/api/reports/users/search?search=dave");
        Assert.Equal("Dave Designer", Assert.Single(found.EnumerateArray()).GetProperty("displayName").GetString());
        var details = await admin.GetFromJsonAsync<JsonElement>($"/api/reports/user-details/{CloudStandInHost.BobId}");
        Assert.Equal("Sales", details.GetProperty("department").GetString());
        // The batch reply is keyed by user id, so each id sent becomes a property of the result.
        var batch = await (await admin.PostAsJsonAsync("/api/reports/user-details/batch", new[] { CloudStandInHost.BobId, CloudStandInHost.AliceId }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("IT", batch.GetProperty(CloudStandInHost.AliceId).GetProperty("department").GetString());
        foreach (var route in new[] { "export/user", "export/by-user" })
        {
            var csv = await admin.GetStringAsync($"/api/reports/{route}/{CloudStandInHost.BobId}");
            Assert.Contains("Request ID,App ID,App Name,Device Name,Status,Install Status,Error Message,Requested Date,Completed Date,Justification", csv);
            Assert.Contains("zip files", csv);
        }
    }

    [Fact]
    public async Task Roi_MultipliesCompletedRequestsByTheTicketCost()
    {
        // One completed request in 30 days gives savings of 22.00, so with these settings each
        // ticket is worth 22.00.
        var roi = await (await Admin()).GetFromJsonAsync<JsonElement>("/api/reports/roi?period=30days");

        Assert.Equal(1, roi.GetProperty("completedRequests").GetInt32());
        Assert.Equal(22.00m, roi.GetProperty("totalSavings").GetDecimal());
    }

    [Fact]
    public async Task AllRequestsExport_HasTheColumnsOfBothExports()
    {
        var csv = await (await Admin()).GetStringAsync("/api/reports/export/all-requests");
        // Splitting on \n and trimming \r below accepts either line ending. The 4 lines are the
        // header plus the three stored requests.
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal("Request ID,User ID,User Email,User Display Name,App ID,App Name,Status,Install Status,Error Message,Requested Date,Completed Date,Completed By,Justification,Rejection Reason", lines[0].TrimEnd('\r'));
        Assert.Equal(4, lines.Length);
        // Completed By and Justification are adjacent columns, so the completed row shows its
        // reviewer followed by its justification, and the rejected row ends with its reason in the
        // last column.
        Assert.Contains(lines, l => l.Contains("Carol Approver,zip files,"));
        Assert.Contains(lines, l => l.TrimEnd('\r').EndsWith(",Not needed"));
    }
}
