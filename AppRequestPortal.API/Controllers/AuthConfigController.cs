/*
 * Serves the anonymous endpoint the frontend calls to learn which tenant and client id to use for
 * MSAL sign-in, along with a redirect URI built from the host that served the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AppRequestPortal.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthConfigController : ControllerBase
{
    private readonly IConfiguration _configuration;

    public AuthConfigController(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Gets auth configuration for frontend MSAL (no secrets)
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public IActionResult GetAuthConfig()
    {
        var scheme = Request.Scheme; // http or https
        var host = Request.Host.Value; // e.g. localhost:5001 or app.azurewebsites.net
        // Deriving the redirect URI from the request means it follows whichever host and scheme
        // the app was reached on.
        var baseUrl = $"{scheme}://{host}";

        // Missing settings become empty strings, so an unset tenant leaves the Authority ending in
        // a bare trailing slash.
        var tenantId = _configuration["AzureAd:TenantId"] ?? "";
        var clientId = _configuration["AzureAd:ClientId"] ?? "";

        return Ok(new AuthConfigResponse
        {
            ClientId = clientId,
            TenantId = tenantId,
            RedirectUri = baseUrl,
            Authority = $"https://login.microsoftonline.com/{tenantId}"
        });
    }
}

public class AuthConfigResponse
{
    public string ClientId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
    public string Authority { get; set; } = string.Empty;
}
