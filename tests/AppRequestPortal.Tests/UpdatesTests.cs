/*
 * Integration tests for the app update pipeline, run over HTTP and against the database through
 * the StorageFactory fixture. Most tests sign in an admin client and sync apps from
 * CloudStandInHost. They then configure update rings, check the repo for newer versions and apply
 * one as a packaging job. An agent client authenticated by StorageFactory.AgentKey completes that
 * job, and the resulting rows are read through AppDbContext instances resolved in InScope. Two
 * tests skip the HTTP layer: they seed UpdateDeployment rows and call UpdateDeploymentService
 * directly to exercise ring progression. Ids added to the static CloudStandInHost.State differ per
 * test and per theory case, so shared state does not collide.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using AppRequestPortal.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

/// <summary>
/// One StorageFactory instance is shared by every test here, so database rows and CloudStandInHost
/// state carry over between tests.
/// </summary>
public class UpdatesTests : IClassFixture<StorageFactory>
{
    /// <summary>
    /// Id of an app created by /api/apps/sync. The sync also stores this value as the app's
    /// IntuneAppId, which the assertions on the archived version history rely on.
    /// </summary>
    private const string SevenZip = "m0000000-0000-0000-0000-000000000001";
    private readonly StorageFactory _factory;

    public UpdatesTests(StorageFactory factory) => _factory = factory;

    /// <summary>
    /// A fresh two-ring payload is built on each access. Ring 1 targets the approver group with no
    /// delay. Ring 2 targets the admin group after 2 days, with a deadline 3 days after that.
    /// </summary>
    private static object Rings => new
    {
        useRings = true,
        customRings = new object[]
        {
            new { ringOrder = 1, name = "Pilot", delayDays = 0, groups = new[] { new { entraGroupId = CloudStandInHost.ApproverGroupId, entraGroupName = "App Approvers" } } },
            new { ringOrder = 2, name = "Broad", delayDays = 2, deadlineAfterDays = 3, groups = new[] { new { entraGroupId = CloudStandInHost.AdminGroupId, entraGroupName = "Portal Admins" } } }
        }
    };

    [Fact]
    public async Task RingConfig_IsSet_ReadBack_AndDeleted()
    {
        // Syncing first makes the app behind the config route exist before the PUT.
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        (await admin.PostAsync("/api/apps/sync", null)).EnsureSuccessStatusCode();
        const string route = "/api/admin/apps/m0000000-0000-0000-0000-000000000002/update-ring-config";

        (await admin.PutAsJsonAsync(route, Rings)).EnsureSuccessStatusCode();
        // Substring checks on the raw JSON are enough to show that ring 2 and its group id were
        // stored.
        var config = await admin.GetFromJsonAsync<JsonElement>(route);
        Assert.Contains("Broad", config.GetRawText());
        Assert.Contains(CloudStandInHost.AdminGroupId, config.GetRawText());

        (await admin.DeleteAsync(route)).EnsureSuccessStatusCode();
        // The delete is confirmed in the database rather than through a GET, proving that no
        // AppUpdateRingConfigs row remains for the app.
        await _factory.InScope(async services => Assert.False(await services.GetRequiredService<AppDbContext>()
            .AppUpdateRingConfigs.AnyAsync(c => c.AppId == "m0000000-0000-0000-0000-000000000002")));
    }

    /// <summary>
    /// Follows one update end to end: check, dismiss, re-check, apply, agent completion, version
    /// history and the ring 1 assignment.
    /// </summary>
    [Fact]
    public async Task NewerRepoVersion_IsFound_Applied_AndDeployedToRingOne()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        (await admin.PostAsync("/api/apps/sync", null)).EnsureSuccessStatusCode();
        (await admin.PutAsJsonAsync($"/api/admin/apps/{SevenZip}/update-ring-config", Rings)).EnsureSuccessStatusCode();
        // Points the synced app at a winget package id with an older version, so the update check
        // against the repo data reports 24.08 as newer.
        await _factory.InScope(async services =>
        {
            var db = services.GetRequiredService<AppDbContext>();
            var app = await db.Apps.FindAsync(SevenZip);
            (app!.SourceWingetPackageId, app.Version) = ("7zip.7zip", "23.01");
            await db.SaveChangesAsync();
        });

        var check = await (await admin.PostAsync("/api/winget/updates/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("24.08", check.GetRawText());
        Assert.Contains("24.08", await admin.GetStringAsync("/api/winget/updates/available"));
        Assert.Contains("7zip.7zip", await admin.GetStringAsync("/api/winget/updates/tracked"));
        // The settings response only needs to expose an intervalHours field.
        Assert.Contains("intervalHours", await admin.GetStringAsync("/api/winget/updates/settings"));
        (await admin.PostAsync($"/api/winget/updates/dismiss/{SevenZip}", null)).EnsureSuccessStatusCode();
        Assert.DoesNotContain("7zip.7zip", await admin.GetStringAsync("/api/winget/updates/available"));
        Assert.Contains("24.08", await (await admin.PostAsync($"/api/winget/updates/check/{SevenZip}", null)).Content.ReadAsStringAsync());

        (await admin.PostAsync($"/api/winget/updates/apply/{SevenZip}", null)).EnsureSuccessStatusCode();
        // Assigned inside the scope callback; null! only silences the nullable warning until then.
        PackagingJob job = null!;
        // Apply must have created exactly one packaging job of type Update for this parent app.
        await _factory.InScope(async services => job = await services.GetRequiredService<AppDbContext>().PackagingJobs
            .SingleAsync(j => j.ParentAppId == SevenZip && j.JobType == "Update"));

        // The agent authenticates with the X-Api-Key header instead of a signed-in user.
        var agent = _factory.CreateClient();
        agent.DefaultRequestHeaders.Add("X-Api-Key", StorageFactory.AgentKey);
        // Package bytes from PackagingTests.Intunewin are posted raw as octet-stream to complete
        // the Update job.
        var package = new ByteArrayContent(PackagingTests.Intunewin("7z2408-x64.exe", 148));
        package.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        (await agent.PostAsync($"/api/packaging/jobs/{job.JobId}/complete", package)).EnsureSuccessStatusCode();

        await _factory.InScope(async services =>
        {
            var db = services.GetRequiredService<AppDbContext>();
            // AsNoTracking forces a fresh read of the values written by the completion request.
            var app = await db.Apps.AsNoTracking().SingleAsync(a => a.Id == SevenZip);
            // Completion gives the app a new Intune app id and version. The old version is
            // archived with its original Intune id, and the new one is marked Current.
            Assert.NotEqual(SevenZip, app.IntuneAppId);
            Assert.Equal("24.08", app.Version);
            var versions = await db.AppVersionHistories.Where(v => v.AppId == SevenZip).ToListAsync();
            Assert.Contains(versions, v => v.Version == "23.01" && v.Status == VersionStatus.Archived && v.IntuneAppId == SevenZip);
            Assert.Contains(versions, v => v.Version == "24.08" && v.Status == VersionStatus.Current);

            // Only ring 1 is assigned at completion, to the approver group. Ring 2 has delayDays 2
            // and so stays Scheduled.
            var deployment = await db.UpdateDeployments.Include(d => d.Rings).SingleAsync(d => d.AppId == SevenZip);
            var updateApp = CloudStandInHost.State.FindApp(deployment.UpdateIntuneAppId!)!;
            var assignment = Assert.Single(updateApp["assignments"]!.AsArray());
            Assert.Equal(CloudStandInHost.ApproverGroupId, (string?)assignment!["target"]!["groupId"]);
            Assert.Equal(DeploymentRingStatus.Active, deployment.Rings.Single(r => r.RingOrder == 1).Status);
            Assert.Equal(DeploymentRingStatus.Scheduled, deployment.Rings.Single(r => r.RingOrder == 2).Status);
        });
    }

    /// <summary>
    /// A package first published through a packaging job must be tracked after sync and offered
    /// 1.10.0. After the update and alternating syncs and rollbacks, it must still be a single App
    /// row.
    /// </summary>
    [Fact]
    public async Task PublishedPackage_IsTracked_AndUpdatesAndRollbacks_SyncIntoOneRow()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        var agent = _factory.CreateClient();
        agent.DefaultRequestHeaders.Add("X-Api-Key", StorageFactory.AgentKey);
        // Posts a package for the job and returns the intuneAppId from the completion response. It
        // is used for both the first publish and the update.
        async Task<string> Complete(string jobId)
        {
            var package = new ByteArrayContent(PackagingTests.Intunewin("zipper.exe", 100));
            package.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var completed = await agent.PostAsync($"/api/packaging/jobs/{jobId}/complete", package);
            return (await completed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("intuneAppId").GetString()!;
        }

        var job = await (await admin.PostAsJsonAsync("/api/packaging/jobs", new { wingetPackageId = "Contoso.Tools.Zipper", packageName = "Zipper", packageVersion = "1.9.0" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var appId = await Complete(job.GetProperty("jobId").GetString()!);
        (await admin.PostAsync("/api/apps/sync", null)).EnsureSuccessStatusCode();
        var tracked = (await admin.GetFromJsonAsync<JsonElement>("/api/winget/updates/tracked")).EnumerateArray()
            .Single(a => a.GetProperty("appId").GetString() == appId);
        Assert.Equal(("Contoso.Tools.Zipper", "1.9.0"), (tracked.GetProperty("wingetPackageId").GetString(), tracked.GetProperty("currentVersion").GetString()));
        var update = (await (await admin.PostAsync("/api/winget/updates/check", null)).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("appsWithUpdates").EnumerateArray().Single(a => a.GetProperty("appId").GetString() == appId);
        // 1.10.0 counts as newer than 1.9.0, although it sorts lower as text.
        Assert.Equal(("1.9.0", "1.10.0"), (update.GetProperty("currentVersion").GetString(), update.GetProperty("latestVersion").GetString()));

        (await admin.PostAsync($"/api/winget/updates/apply/{appId}", null)).EnsureSuccessStatusCode();
        string updateJobId = null!;
        // Only the update job has this app as its parent, so SingleAsync fails if apply created
        // none or several.
        await _factory.InScope(async services => updateJobId = (await services.GetRequiredService<AppDbContext>().PackagingJobs
            .SingleAsync(j => j.ParentAppId == appId)).JobId);
        var updatedId = await Complete(updateJobId);
        // Two rollbacks with syncs between them. The end state must be the updated Intune app at
        // 1.10.0, still under the original app id.
        foreach (var route in new[] { "sync", $"{appId}/rollback", "sync", $"{appId}/rollback", "sync" })
        {
            (await admin.PostAsync($"/api/apps/{route}", null)).EnsureSuccessStatusCode();
        }

        await _factory.InScope(async services =>
        {
            // SingleAsync on the display name fails if any sync created a second row for the
            // package.
            var app = await services.GetRequiredService<AppDbContext>().Apps.SingleAsync(a => a.DisplayName.StartsWith("Zipper"));
            Assert.Equal((appId, updatedId, "1.10.0"), (app.Id, app.IntuneAppId, app.Version));
        });
    }

    /// <summary>
    /// Calls UpdateDeploymentService directly. A one-ring deployment completes at once, an early
    /// advance is refused while ring 1 is evaluated, and cancel clears the all-devices assignment.
    /// </summary>
    [Fact]
    public async Task PackagedDeployment_CompletesASingleRing_HoldsAnEarlyAdvance_AndCancelRemovesAnAllDevicesAssignment()
    {
        // Registers both update apps in CloudStandInHost.State so the service can add assignments
        // to them.
        foreach (var id in new[] { "update-single", "update-staged" })
        {
            CloudStandInHost.State.MobileApps.Add(new JsonObject { ["@odata.type"] = "#microsoft.graph.win32LobApp", ["id"] = id });
        }
        static UpdateDeploymentRing AllDevices() => new() { RingOrder = 1, RingName = "All Devices", TargetType = "AllDevices", Status = DeploymentRingStatus.Waiting };
        // With only one ring, starting that ring finishes the deployment.
        var single = new UpdateDeployment { AppId = "app-single", ToVersion = "2.0", Status = UpdateDeploymentStatus.Packaging, Rings = { AllDevices() } };
        var staged = new UpdateDeployment
        {
            AppId = "app-staged", ToVersion = "2.0", Status = UpdateDeploymentStatus.Packaging,
            Rings = { AllDevices(), new UpdateDeploymentRing { RingOrder = 2, RingName = "Broad", DelayDays = 2, Status = DeploymentRingStatus.Waiting } }
        };

        await _factory.InScope(async services =>
        {
            var db = services.GetRequiredService<AppDbContext>();
            db.Apps.AddRange(new App { Id = "app-single", DisplayName = "Single" }, new App { Id = "app-staged", DisplayName = "Staged" });
            db.UpdateDeployments.AddRange(single, staged);
            await db.SaveChangesAsync();
            // The service comes from the same scope as db, and the assertions read the tracked
            // single and staged objects directly.
            var rollout = services.GetRequiredService<UpdateDeploymentService>();

            await rollout.OnPackagingCompleteAsync(single.Id, "update-single");
            Assert.Equal(UpdateDeploymentStatus.Completed, single.Status);

            await rollout.OnPackagingCompleteAsync(staged.Id, "update-staged");
            // Packaging completion starts ring 1 only, giving exactly one assignment.
            Assert.Single(CloudStandInHost.State.FindApp("update-staged")!["assignments"]!.AsArray());
            // Ring 1 is still in its evaluation period, so the advance can't start ring 2.
            await Assert.ThrowsAsync<InvalidOperationException>(() => rollout.AdvanceAsync(staged.Id));
            await rollout.CancelAsync(staged.Id);
            // Cancelling removes the all-devices assignment added for ring 1.
            Assert.Empty(CloudStandInHost.State.FindApp("update-staged")!["assignments"]!.AsArray());
        });
    }

    /// <summary>
    /// Each case seeds device install results for ring 1. Evaluating has 0 results and started 1
    /// hour ago, under the 24-hour minimum. Failing has 1 installed and 3 failed: 75% failure
    /// exceeds the 10% maximum. Healthy has 3 installed: 100% success meets 95%.
    /// </summary>
    [Theory]
    [InlineData("evaluating", 0, 0)]
    [InlineData("failing", 1, 3)]
    [InlineData("healthy", 3, 0)]
    public async Task RingProgression_WaitsForEvaluation_PausesOnFailures_AndCompletesWhenHealthy(string state, int installed, int failed)
    {
        // The per-case id keeps apps, statuses and deployments apart across cases that share the
        // fixture.
        var updateAppId = $"update-{state}";
        CloudStandInHost.State.MobileApps.Add(new JsonObject { ["@odata.type"] = "#microsoft.graph.win32LobApp", ["id"] = updateAppId });
        CloudStandInHost.State.DeviceStatuses.AddRange(Enumerable.Repeat("installed", installed).Concat(Enumerable.Repeat("failed", failed))
            .Select(s => new JsonObject { ["appId"] = updateAppId, ["installState"] = s }));
        var deployment = new UpdateDeployment
        {
            AppId = "app-" + state, ToVersion = "2.0", Status = UpdateDeploymentStatus.InProgress, UpdateIntuneAppId = updateAppId,
            MinEvaluationPeriodHours = 24, MinSuccessRatePercent = 95, MaxFailureRatePercent = 10
        };
        // Ring 1 started 1 hour ago when evaluating, inside the 24-hour period, and 30 hours ago
        // otherwise, past it.
        deployment.Rings.Add(new UpdateDeploymentRing
        {
            RingOrder = 1, RingName = "Pilot", Status = DeploymentRingStatus.Active,
            ActualStartDate = DateTime.UtcNow.AddHours(state == "evaluating" ? -1 : -30)
        });
        // Ring 2's scheduled start is already past, so only ring 1's evaluation and health decide
        // whether it starts.
        deployment.Rings.Add(new UpdateDeploymentRing
        {
            RingOrder = 2, RingName = "All", TargetType = "AllDevices", Status = DeploymentRingStatus.Scheduled, ScheduledStartDate = DateTime.UtcNow.AddHours(-1)
        });

        await _factory.InScope(async services =>
        {
            var db = services.GetRequiredService<AppDbContext>();
            db.Apps.Add(new App { Id = "app-" + state, IntuneAppId = "app-" + state, DisplayName = state });
            db.UpdateDeployments.Add(deployment);
            await db.SaveChangesAsync();
            // Runs a single progression pass over all in-progress deployments.
            await services.GetRequiredService<UpdateDeploymentService>().ProcessRingProgressionAsync();
        });

        await _factory.InScope(async services =>
        {
            // A new scope with AsNoTracking reads what the pass actually saved.
            var stored = await services.GetRequiredService<AppDbContext>().UpdateDeployments.Include(d => d.Rings).AsNoTracking()
                .SingleAsync(d => d.Id == deployment.Id);
            var broad = stored.Rings.Single(r => r.RingOrder == 2);
            switch (state)
            {
                // Still inside the evaluation period: nothing changes.
                case "evaluating":
                    Assert.Equal((UpdateDeploymentStatus.InProgress, DeploymentRingStatus.Scheduled), (stored.Status, broad.Status));
                    break;
                // The failure rate pauses the deployment and leaves ring 2 unstarted.
                case "failing":
                    Assert.Equal((UpdateDeploymentStatus.Paused, DeploymentRingStatus.Scheduled), (stored.Status, broad.Status));
                    break;
                // Healthy: ring 1 completes, ring 2 becomes Active with an all-devices assignment,
                // and the deployment completes because ring 2 is the last ring.
                default:
                    Assert.Equal((UpdateDeploymentStatus.Completed, DeploymentRingStatus.Active), (stored.Status, broad.Status));
                    Assert.Equal(DeploymentRingStatus.Completed, stored.Rings.Single(r => r.RingOrder == 1).Status);
                    Assert.Contains(CloudStandInHost.State.FindApp(updateAppId)!["assignments"]!.AsArray(),
                        a => (string?)a!["target"]!["@odata.type"] == "#microsoft.graph.allDevicesAssignmentTarget");
                    break;
            }
        });
    }
}
