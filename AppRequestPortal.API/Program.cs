using System.Text.Json;
using System.Text.Json.Serialization;
using AppRequestPortal.API.Bot;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Infrastructure.Data;
using AppRequestPortal.Infrastructure.Services;
using Azure.Core;
using Azure.Identity;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Integration.AspNet.Core;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Kiota.Authentication.Azure;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.AddControllers()
    .AddJsonOptions(options => options.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);

builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseSqlite(configuration.GetConnectionString("DefaultConnection")));

// Users sign in with Entra ID; the API accepts their bearer tokens for its client id.
var azureAd = configuration.GetSection("AzureAd");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.Authority = $"{azureAd["Instance"]?.TrimEnd('/')}/{azureAd["TenantId"]}/v2.0";
        options.RequireHttpsMetadata = azureAd.GetValue("RequireHttpsMetadata", true);
        options.TokenValidationParameters.ValidAudiences = new[] { azureAd["ClientId"], $"api://{azureAd["ClientId"]}" };
    });
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy("Helpdesk", policy => policy.RequireRole("Helpdesk"));
    options.AddPolicy("ITLead", policy => policy.RequireRole("ITLead"));
});

builder.Services.AddMemoryCache();
builder.Services.AddHttpClient();

// The app's own identity reaches Microsoft Graph. Graph:BaseUrl is its root: the client uses
// v1.0 under it, and the services that call the beta endpoints use beta under it.
builder.Services.AddSingleton<TokenCredential>(_ => new ManagedIdentityCredential(ManagedIdentityId.SystemAssigned));
var graphBaseUrl = $"{configuration["Graph:BaseUrl"]!.TrimEnd('/')}/v1.0";
builder.Services.AddSingleton(sp => new GraphServiceClient(
    new AzureIdentityAuthenticationProvider(
        sp.GetRequiredService<TokenCredential>(),
        new[] { new Uri(graphBaseUrl).Host },
        scopes: "https://graph.microsoft.com/.default"),
    graphBaseUrl));
builder.Services.AddSingleton(_ => new TelemetryClient(TelemetryConfiguration.CreateDefault()));

builder.Services.AddScoped<IAzureADService, AzureADService>();
builder.Services.AddScoped<IPortalSettingsService, PortalSettingsService>();
builder.Services.AddScoped<IAuditService, AuditService>();
builder.Services.AddScoped<IIntuneService, IntuneService>();
builder.Services.AddScoped<ILicenseService, LicenseService>();
builder.Services.AddScoped<INotificationService, EmailNotificationService>();
builder.Services.AddScoped<IApprovalService, ApprovalService>();
builder.Services.AddScoped<IConditionEvaluator, ConditionEvaluator>();
builder.Services.AddScoped<IMetricsService, MetricsService>();
builder.Services.AddScoped<ISlaTrackingService, SlaTrackingService>();
builder.Services.AddScoped<IVersionHistoryService, VersionHistoryService>();
// The Teams bot: the adapter takes what Teams posts to api/messages and sends the bot's
// messages. Notifications go through it when the bot is configured (a TeamsBot section).
builder.Services.AddSingleton<BotFrameworkAuthentication, ConfigurationBotFrameworkAuthentication>();
builder.Services.AddSingleton<AdapterWithErrorHandler>();
builder.Services.AddSingleton<IBotFrameworkHttpAdapter>(sp => sp.GetRequiredService<AdapterWithErrorHandler>());
builder.Services.AddSingleton<BotAdapter>(sp => sp.GetRequiredService<AdapterWithErrorHandler>());
builder.Services.AddTransient<IBot, AppRequestBot>();
if (configuration.GetSection("TeamsBot").Exists())
{
    builder.Services.AddScoped<ITeamsNotificationService, TeamsBotService>();
}
else
{
    builder.Services.AddScoped<ITeamsNotificationService, NoOpTeamsNotificationService>();
}
builder.Services.AddScoped<IWin32AppService, Win32AppService>();
builder.Services.AddScoped<IMsiMetadataService, MsiMetadataService>();
builder.Services.AddScoped<UpdateDeploymentService>();
builder.Services.AddScoped<IWingetUpdateService, WingetUpdateService>();
builder.Services.AddScoped<IWingetService, WingetService>();
builder.Services.AddScoped<WingetCacheService>();
builder.Services.AddScoped<GitHubWingetService>();
builder.Services.AddScoped<IconResolutionService>();
builder.Services.AddScoped<PsadtService>();
builder.Services.AddSingleton<IWingetIndexService, WingetIndexService>();
// One streaming service: the hosted background sync is the instance WingetController is given.
builder.Services.AddSingleton<WingetCacheStreamingService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<WingetCacheStreamingService>());

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();

    // An empty winget cache is filled from the seed file shipped with the API, which gives the
    // popular packages their ranks and the background sync its packages to refresh.
    var cache = scope.ServiceProvider.GetRequiredService<WingetCacheService>();
    var seedFile = Path.Combine(app.Environment.ContentRootPath, "winget-seed.json");
    if (await cache.IsCacheEmptyAsync() && File.Exists(seedFile))
    {
        var seed = JsonSerializer.Deserialize<List<WingetManifestData>>(await File.ReadAllTextAsync(seedFile));
        await cache.ImportSeedDataAsync(seed!);
    }
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }
