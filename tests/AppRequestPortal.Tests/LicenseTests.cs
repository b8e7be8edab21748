/*
 * Checks the portal's licence handling three ways: through the HTTP endpoints against the
 * licensing route of the CloudStandInHost server, through ILicenseService in a factory whose
 * licence server can't be reached, and through CheckLicenseStatusAsync on licence fields the test
 * writes straight into the database. The theory rewrites the same stored licence in a fresh
 * service scope on every row, so each case is judged only by the fields it sets.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

public class LicenseTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public LicenseTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task Endpoints_ShowTheRefusedLicence_AndAreForAdminsOnly()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");

        // Saving a key validates it at once; the licensing route refuses this key, so the save
        // comes back as invalid with the refusal message rather than as an error.
        var saved = await (await admin.PostAsJsonAsync("/api/license/api-key", new { apiKey = "some-key" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("invalid", saved.GetProperty("status").GetString());
        Assert.Equal("The license key is not recognised", saved.GetProperty("errorMessage").GetString());
        Assert.False(saved.GetProperty("validationResult").GetProperty("isValid").GetBoolean());
        var validated = await (await admin.PostAsync("/api/license/validate", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(validated.GetProperty("enabled").GetBoolean());
        var info = await admin.GetFromJsonAsync<JsonElement>("/api/license");
        Assert.Equal("invalid", info.GetProperty("status").GetString());
        // This client sends no token, so the status route must answer callers who are not signed
        // in.
        var status = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/license/status");
        Assert.False(status.GetProperty("isOperational").GetBoolean());
        Assert.NotNull(status.GetProperty("message").GetString());

        var count = await (await admin.PostAsync("/api/license/update-device-count", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The reported device count must equal the number of managed devices in the shared
        // CloudStandInHost state at the time of the assertion.
        Assert.Equal(CloudStandInHost.State.ManagedDevices.Count, count.GetProperty("deviceCount").GetInt32());

        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/api/license/validate", null)).StatusCode);
    }

    [Fact]
    public async Task UnreachableServer_LeavesTheLicenceNotValid()
    {
        // This factory's licence server URL can't be reached, so the save ends with status error,
        // not the invalid of a refused key, and a forced refresh still reports the licence as not
        // valid.
        using var factory = new UnreachableLicenseServerFactory();
        await factory.InScope(async services =>
        {
            var licenses = services.GetRequiredService<ILicenseService>();
            var info = await licenses.SaveAndValidateApiKeyAsync("some-key");

            Assert.Equal("error", info.Status);
            Assert.False((await licenses.CheckLicenseStatusAsync(forceRefresh: true)).IsValid);
        });
    }

    /// <summary>
    /// Each row names a stored licence and the five flags expected. For example, grace stores 12
    /// devices against a limit of 10 and leaves IsWithinDeviceLimit true, which gives a valid
    /// licence in its grace period with DevicesOverLimit 12 − 10 = 2. Over-limit stores the same 12
    /// devices but sets the flag false, so the licence is invalid and has no grace period.
    /// </summary>
    [Theory]
    [InlineData("never-validated", false, false, false, false, false)]
    [InlineData("expired", false, true, false, false, false)]
    [InlineData("over-limit", false, false, true, false, false)]
    [InlineData("grace", true, false, false, true, false)]
    [InlineData("other-tenant", false, false, false, false, true)]
    [InlineData("active", true, false, false, false, false)]
    public async Task StoredLicence_IsJudgedByItsRules(string licence, bool valid, bool expired, bool overLimit, bool grace, bool unauthorized)
    {
        await _factory.InScope(async services =>
        {
            var db = services.GetRequiredService<AppDbContext>();
            var info = await services.GetRequiredService<ILicenseService>().GetLicenseInfoAsync();
            info.ApiKey = "stored-by-the-test";
            info.Enabled = true;
            info.Status = "active";
            // A null LastValidated makes the licence never-validated, and that case expects it to
            // be invalid even though every other field is in order.
            info.LastValidated = licence == "never-validated" ? null : DateTime.UtcNow;
            // Only the expired case puts the end date one day in the past; every other case puts
            // it 100 days ahead.
            info.EndDate = DateTime.UtcNow.AddDays(licence == "expired" ? -1 : 100);
            info.LicensedDeviceCount = 10;
            info.CurrentDeviceCount = licence is "over-limit" or "grace" ? 12 : 5;
            info.IsWithinDeviceLimit = licence != "over-limit";
            info.IsTenantAuthorized = licence != "other-tenant";
            await db.SaveChangesAsync();

            var result = await services.GetRequiredService<ILicenseService>().CheckLicenseStatusAsync();

            Assert.Equal(valid, result.IsValid);
            Assert.Equal(expired, result.IsExpired);
            Assert.Equal(overLimit, result.IsOverDeviceLimit);
            Assert.Equal(grace, result.IsInDeviceGracePeriod);
            Assert.Equal(unauthorized, result.IsTenantUnauthorized);
            // DevicesOverLimit is expected only in the grace case; every other row expects null.
            Assert.Equal(grace ? 2 : null, result.DevicesOverLimit);
        });
    }
}
