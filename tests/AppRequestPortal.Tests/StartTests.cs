/*
 * Checks what the portal serves right after startup: the public sign-in, display and vendor EULA
 * endpoints without any user, the refusal of signed-in routes to anonymous callers, and a SQLite
 * database holding every table of the model.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

public class StartTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public StartTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task AuthConfig_ReturnsTheSignInSettings()
    {
        var config = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/authconfig");

        // The redirect URI is the test host's base address.
        Assert.Equal("http://localhost", config.GetProperty("redirectUri").GetString());
        Assert.StartsWith("https://login.microsoftonline.com/", config.GetProperty("authority").GetString());
    }

    [Fact]
    public async Task DisplaySettings_AreSeededFromDefaults_WithoutSignIn()
    {
        var display = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/settings/display");

        Assert.Equal("USD", display.GetProperty("currencyCode").GetString());
        // These values are the seeded defaults. Settings_RoundTrip sets maxFeaturedApps to 7 only
        // in the fixture of SettingsTests, so this check still sees 10.
        Assert.Equal(10, display.GetProperty("maxFeaturedApps").GetInt32());
    }

    [Fact]
    public async Task VendorEulaContent_IsServedWithoutSignIn()
    {
        var eula = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/vendorlicense/content");

        Assert.Equal("1.0", eula.GetProperty("version").GetString());
        Assert.Contains("<h2>", eula.GetProperty("content").GetString());
    }

    [Fact]
    public async Task SignedInRoutes_RefuseAnonymousCallers()
    {
        var response = await _factory.CreateClient().GetAsync("/api/settings");

        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public void Start_CreatesEveryTableOfTheModel()
    {
        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // The column is aliased Value because EF Core's SqlQueryRaw for a scalar type reads a
        // column of that name.
        var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();

        foreach (var entity in db.Model.GetEntityTypes())
        {
            // Every entity type must have its table, so an entity added to the model without a
            // table fails here.
            Assert.Contains(entity.GetTableName(), tables);
        }
    }
}
