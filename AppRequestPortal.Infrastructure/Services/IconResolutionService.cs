using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Finds an icon for a package whose manifest has none: the favicon at the root of its homepage,
/// when that site serves one as an image.
/// </summary>
public class IconResolutionService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<IconResolutionService> _logger;

    public IconResolutionService(IHttpClientFactory httpClientFactory, ILogger<IconResolutionService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<string?> ResolveIconUrlAsync(string? homepage, string? publisher)
    {
        if (!Uri.TryCreate(homepage, UriKind.Absolute, out var site) || site.Scheme is not ("http" or "https"))
        {
            return null;
        }

        var iconUrl = new Uri(site, "/favicon.ico").ToString();
        try
        {
            using var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            using var response = await client.GetAsync(iconUrl, HttpCompletionOption.ResponseHeadersRead);
            return response.IsSuccessStatusCode && response.Content.Headers.ContentType?.MediaType?.StartsWith("image/") == true
                ? iconUrl
                : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "No icon found for {Publisher} at {Homepage}", publisher, homepage);
            return null;
        }
    }
}
