using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AppRequestPortal.Tests;

/// <summary>
/// The API as Program.cs joins it, on a database file of its own, with sign-in and Graph at the
/// cloud stand-in.
/// </summary>
public class PortalFactory : WebApplicationFactory<Program>
{
    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"portal-test-{Guid.NewGuid():N}.db");

    protected virtual string AdminGroupId => CloudStandInHost.AdminGroupId;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={DatabasePath};Pooling=False");
        builder.UseSetting("AzureAd:Instance", $"{CloudStandInHost.Url}/");
        builder.UseSetting("AzureAd:TenantId", CloudStandInHost.TenantId);
        builder.UseSetting("AzureAd:ClientId", CloudStandInHost.ClientId);
        builder.UseSetting("AzureAd:RequireHttpsMetadata", "false");
        builder.UseSetting("Graph:BaseUrl", $"{CloudStandInHost.Url}/v1.0");
        builder.UseSetting("AppSettings:AdminGroupId", AdminGroupId);
        builder.UseSetting("AppSettings:ApproverGroupId", CloudStandInHost.ApproverGroupId);
        builder.UseSetting("EmailSettings:SendAsUserId", CloudStandInHost.AliceId);
        builder.UseSetting("EmailSettings:PortalUrl", "http://portal.test");
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        File.Delete(DatabasePath);
    }
}

/// <summary>
/// A portal whose settings name no admin group.
/// </summary>
public class NoAdminGroupFactory : PortalFactory
{
    protected override string AdminGroupId => "";
}
