/*
 * Starts the StandIn web app once, lazily, on a loopback port the OS picks, and shares its URL,
 * its State service and the seeded tenant, client, group and user ids with every test. The first
 * read of Url or State builds and starts the app, reads the bound address back, and points the
 * IDENTITY_ENDPOINT and IDENTITY_HEADER environment variables at its token route, so those
 * variables exist only after that first read. SignedIn then gets a bearer token for a named user
 * from the same app and sets it on a client.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CloudStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.Tests;

/// <summary>
/// The cloud stand-in from stubs/, started once on a free loopback port for the whole run.
/// </summary>
public static class CloudStandInHost
{
    public const string TenantId = "11111111-1111-1111-1111-111111111111";
    public const string ClientId = "22222222-2222-2222-2222-222222222222";
    public const string AdminGroupId = "g0000000-0000-0000-0000-000000000001";
    public const string ApproverGroupId = "g0000000-0000-0000-0000-000000000002";
    public const string AliceId = "a0000000-0000-0000-0000-000000000001";
    public const string BobId = "a0000000-0000-0000-0000-000000000003";

    /// <summary>
    /// Lazy's default thread-safe mode runs this factory at most once, even when several test
    /// classes touch Url or State at the same moment.
    /// </summary>
    private static readonly Lazy<(WebApplication App, string Url)> Host = new(() =>
    {
        var app = StandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        // Port 0 only asks for any free port, so the real address has to be read back from
        // IServerAddressesFeature after StartAsync has bound it.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("IDENTITY_ENDPOINT", $"{url}/msi/token");
        Environment.SetEnvironmentVariable("IDENTITY_HEADER", "stand-in-identity");
        return (app, url);
    });

    public static string Url => Host.Value.Url;

    public static State State => Host.Value.App.Services.GetRequiredService<State>();

    /// <summary>
    /// Signs a seeded user in at the stand-in and puts the token on the client.
    /// </summary>
    public static async Task<HttpClient> SignedIn(this HttpClient client, string user)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync($"{Url}/{TenantId}/oauth2/v2.0/token",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user }));
        // GetProperty throws if the reply has no access_token, so a failed sign-in stops the test
        // here instead of sending a null bearer token.
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
