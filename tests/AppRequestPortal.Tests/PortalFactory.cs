using System.Net.Http.Json;
using System.Text.Json;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

/// <summary>
/// The API as Program.cs joins it, on a database file of its own, with sign-in and Graph at the
/// cloud stand-in.
/// </summary>
public class PortalFactory : WebApplicationFactory<Program>
{
    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"portal-test-{Guid.NewGuid():N}.db");

    protected virtual string AdminGroupId => CloudStandInHost.AdminGroupId;

    protected virtual string ApproverGroupId => CloudStandInHost.ApproverGroupId;

    protected virtual string LicenseServerUrl => $"{CloudStandInHost.Url}/licensing";

    /// <summary>
    /// Runs work against the portal's services (its database among them) in a scope of its own.
    /// </summary>
    public async Task InScope(Func<IServiceProvider, Task> work)
    {
        using var scope = Services.CreateScope();
        await work(scope.ServiceProvider);
    }

    /// <summary>
    /// A synced, visible app with its own group and the approval workflow given, behind a licence
    /// the test stores itself.
    /// </summary>
    public async Task<(HttpClient Admin, string AppId, string GroupId)> AppWithWorkflow(string appId, object? workflow)
    {
        var admin = await CreateClient().SignedIn("alice@contoso.test");
        (await admin.PostAsync("/api/apps/sync", null)).EnsureSuccessStatusCode();
        var app = await admin.GetFromJsonAsync<JsonElement>($"/api/apps/{appId}");
        if (!app.GetProperty("isVisible").GetBoolean())
        {
            app = await (await admin.PatchAsJsonAsync($"/api/apps/{appId}/visibility", new { isVisible = true })).Content.ReadFromJsonAsync<JsonElement>();
        }
        await admin.PatchAsJsonAsync($"/api/apps/{appId}", new { requiresApproval = workflow != null });
        await admin.DeleteAsync($"/api/apps/{appId}/approval-workflow");
        if (workflow != null)
        {
            (await admin.PostAsJsonAsync($"/api/apps/{appId}/approval-workflow", workflow)).EnsureSuccessStatusCode();
        }

        // Syncing validates the licence, which the stand-in refuses; the test stores its own.
        await InScope(async services =>
        {
            var info = await services.GetRequiredService<ILicenseService>().GetLicenseInfoAsync();
            (info.Enabled, info.Status, info.LastValidated, info.IsTenantAuthorized, info.IsWithinDeviceLimit) = (true, "active", DateTime.UtcNow, true, true);
            await services.GetRequiredService<AppDbContext>().SaveChangesAsync();
        });
        return (admin, appId, app.GetProperty("targetGroupId").GetString()!);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={DatabasePath};Pooling=False");
        builder.UseSetting("AzureAd:Instance", $"{CloudStandInHost.Url}/");
        builder.UseSetting("AzureAd:TenantId", CloudStandInHost.TenantId);
        builder.UseSetting("AzureAd:ClientId", CloudStandInHost.ClientId);
        builder.UseSetting("AzureAd:RequireHttpsMetadata", "false");
        builder.UseSetting("Graph:BaseUrl", CloudStandInHost.Url);
        builder.UseSetting("AppSettings:AdminGroupId", AdminGroupId);
        builder.UseSetting("AppSettings:ApproverGroupId", ApproverGroupId);
        builder.UseSetting("EmailSettings:SendAsUserId", CloudStandInHost.AliceId);
        builder.UseSetting("EmailSettings:PortalUrl", "http://portal.test");
        builder.UseSetting("License:ServerUrl", LicenseServerUrl);
        builder.UseSetting("GitHub:ApiBaseUrl", $"{CloudStandInHost.Url}/github-api");
        builder.UseSetting("GitHub:RawBaseUrl", $"{CloudStandInHost.Url}/github-raw");
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        File.Delete(DatabasePath);
    }
}

/// <summary>
/// A portal whose settings name no admin group and no approver group.
/// </summary>
public class NoAdminGroupFactory : PortalFactory
{
    protected override string AdminGroupId => "";

    protected override string ApproverGroupId => "";
}

/// <summary>
/// A portal whose licence server can't be reached.
/// </summary>
public class UnreachableLicenseServerFactory : PortalFactory
{
    protected override string LicenseServerUrl => "http://127.0.0.1:9/licensing";
}
