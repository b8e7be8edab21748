/*
 * Keeps the portal's licence as a single database row and records on it whatever the licence
 * server last answered. GetLicenseInfoAsync creates that row on first use, so every other method
 * works on a tracked entity and only needs SaveChangesAsync. ValidateLicenseAsync posts the key,
 * the tenant and the stored device count to the server's /validate endpoint. It then applies
 * Accept on a success status whose answer has valid true, and Refuse in every other case,
 * including a failed request. UpdateDeviceCountAsync refreshes the count that the next validation
 * sends. CheckLicenseStatusAsync only reads the stored fields unless asked to refresh, so its
 * result is as current as the last validation.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// The portal's licence: the stored record (LicenseInfo, Id 1), validated by the licence server
/// named by License:ServerUrl with the API key, the tenant and the managed device count. Without a
/// key, or when the server refuses or can't be reached, the licence is not valid.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly AppDbContext _dbContext;
    private readonly IIntuneService _intuneService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<LicenseService> _logger;

    public LicenseService(
        AppDbContext dbContext,
        IIntuneService intuneService,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<LicenseService> logger)
    {
        _dbContext = dbContext;
        _intuneService = intuneService;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<LicenseInfo> GetLicenseInfoAsync()
    {
        // FindAsync looks at entities the context already tracks before querying, so repeated
        // calls in one context return the same instance and unsaved edits on it.
        var info = await _dbContext.LicenseInfo.FindAsync(1);
        if (info == null)
        {
            // Saved at once so the row exists for later calls and every later SaveChangesAsync
            // updates it rather than inserting a second one.
            info = new LicenseInfo { TenantId = _configuration["AzureAd:TenantId"] };
            _dbContext.LicenseInfo.Add(info);
            await _dbContext.SaveChangesAsync();
        }
        return info;
    }

    public async Task<LicenseInfo> SaveAndValidateApiKeyAsync(string apiKey)
    {
        var info = await GetLicenseInfoAsync();
        // The trimmed key is stored before validation runs, so it stays saved even when the server
        // then refuses it.
        info.ApiKey = apiKey.Trim();
        await _dbContext.SaveChangesAsync();
        return await ValidateLicenseAsync();
    }

    public async Task<LicenseInfo> ValidateLicenseAsync()
    {
        var info = await GetLicenseInfoAsync();
        // The tenant is reloaded from configuration on each validation, so the value sent and the
        // one Accept checks against authorizedTenants always match. LastValidated is set for every
        // outcome, refusals and failures included.
        info.TenantId = _configuration["AzureAd:TenantId"];
        info.LastValidated = DateTime.UtcNow;

        if (string.IsNullOrEmpty(info.ApiKey))
        {
            Refuse(info, "missing", "No license API key has been saved");
        }
        else
        {
            try
            {
                using var httpClient = _httpClientFactory.CreateClient();
                // The trailing slash is trimmed so that a server URL configured with or without
                // one gives a single slash before validate.
                var url = $"{_configuration["License:ServerUrl"]?.TrimEnd('/')}/validate";
                var response = await httpClient.PostAsJsonAsync(url, new
                {
                    apiKey = info.ApiKey,
                    tenantId = info.TenantId,
                    deviceCount = info.CurrentDeviceCount
                });
                // The body is read before the status is checked, so a refusal's JSON message can
                // be recorded; a body that is not JSON gives null.
                var answer = await ReadAnswerAsync(response);

                // If the answer lacks "valid" or it is not a boolean, GetProperty or GetBoolean
                // throws, and the catch below records status "error".
                if (response.IsSuccessStatusCode && answer?.GetProperty("valid").GetBoolean() == true)
                {
                    Accept(info, answer.Value);
                }
                else
                {
                    // The server's message string wins; otherwise, for example, a 403 gives
                    // "License server refused the key (403)", and a 200 with valid false gives
                    // "(200)".
                    Refuse(info, "invalid", Text(answer, "message") ?? $"License server refused the key ({(int)response.StatusCode})");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "License server could not be reached");
                Refuse(info, "error", $"License server could not be reached: {ex.Message}");
            }
        }

        // Every outcome is saved, so the stored row always describes the latest attempt.
        await _dbContext.SaveChangesAsync();
        return info;
    }

    public async Task<int> UpdateDeviceCountAsync()
    {
        // The count is fetched first, so if the Intune call throws, nothing stored changes.
        var count = await _intuneService.GetManagedDeviceCountAsync();
        var info = await GetLicenseInfoAsync();
        info.CurrentDeviceCount = count;
        info.LastDeviceCountUpdate = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync();
        return count;
    }

    /// <summary>
    /// Reads the stored licence: it must have been validated as active, for this tenant, not past
    /// its end date, and within the device limit the server allows. Over the licensed count while
    /// the server still holds it within the limit is the device grace period.
    /// </summary>
    public async Task<LicenseValidationResult> CheckLicenseStatusAsync(bool forceRefresh = false, bool useSystemFallback = false)
    {
        var info = await GetLicenseInfoAsync();
        // forceRefresh always calls the server; useSystemFallback does so only while the licence
        // was never validated, and since any attempt sets LastValidated, that happens at most
        // once.
        if (forceRefresh || (useSystemFallback && info.LastValidated == null))
        {
            info = await ValidateLicenseAsync();
        }

        var result = new LicenseValidationResult();
        if (info.LastValidated == null)
        {
            result.Message = "The license has not been validated";
            return result;
        }
        // A refused record stops here with Refuse's message. An accepted record whose status is,
        // say, "suspended" has no ErrorMessage and gives "The license is suspended".
        if (!info.Enabled || info.Status != "active")
        {
            result.Message = info.ErrorMessage ?? $"The license is {info.Status}";
            return result;
        }

        if (info.EndDate.HasValue)
        {
            // 1.5 days left gives 1; six hours past the end gives Floor(-0.25) = -1, with
            // IsExpired true.
            result.DaysUntilExpiration = (int)Math.Floor((info.EndDate.Value - DateTime.UtcNow).TotalDays);
            result.IsExpired = info.EndDate.Value < DateTime.UtcNow;
        }
        result.IsTenantUnauthorized = !info.IsTenantAuthorized;
        result.IsOverDeviceLimit = !info.IsWithinDeviceLimit;
        // Licensed 100, current 104, server still within limit: grace with DevicesOverLimit 4, and
        // the licence stays valid. When the server reports it over the limit, there is no grace
        // and it is invalid.
        if (info.IsWithinDeviceLimit && info.LicensedDeviceCount.HasValue && info.CurrentDeviceCount > info.LicensedDeviceCount.Value)
        {
            result.IsInDeviceGracePeriod = true;
            result.DevicesOverLimit = info.CurrentDeviceCount - info.LicensedDeviceCount.Value;
        }

        result.IsValid = !result.IsExpired && !result.IsTenantUnauthorized && !result.IsOverDeviceLimit;
        // Only the first failing check is named, in the order expiry, tenant, devices.
        result.Message = result.IsExpired ? "The license has expired"
            : result.IsTenantUnauthorized ? "This tenant is not authorized by the license"
            : result.IsOverDeviceLimit ? "The licensed device count is exceeded"
            : null;
        return result;
    }

    private void Accept(LicenseInfo info, JsonElement answer)
    {
        info.Enabled = true;
        // A status other than "active" leaves Enabled true, yet CheckLicenseStatusAsync still
        // reports the licence as not usable.
        info.Status = Text(answer, "status") ?? "active";
        info.LicenseType = Text(answer, "licenseType");
        info.StartDate = Date(answer, "startDate");
        info.EndDate = Date(answer, "endDate");
        // A number that does not fit an int makes GetInt32 throw, which ValidateLicenseAsync turns
        // into status "error".
        info.LicensedDeviceCount = answer.TryGetProperty("licensedDeviceCount", out var count) && count.ValueKind == JsonValueKind.Number
            ? count.GetInt32() : null;
        info.AuthorizedTenants = Text(answer, "authorizedTenants");
        // A missing or empty list authorizes any tenant. Otherwise entries are trimmed and matched
        // ignoring case, so "a, B" accepts tenant "b".
        info.IsTenantAuthorized = string.IsNullOrEmpty(info.AuthorizedTenants)
            || info.AuthorizedTenants.Split(',', StringSplitOptions.TrimEntries).Contains(info.TenantId, StringComparer.OrdinalIgnoreCase);
        // A missing flag counts as within the limit; a flag that is not a boolean throws and ends
        // as status "error".
        info.IsWithinDeviceLimit = !answer.TryGetProperty("isWithinDeviceLimit", out var within) || within.GetBoolean();
        info.ErrorMessage = null;
    }

    private static void Refuse(LicenseInfo info, string status, string message)
    {
        // Dates, counts and tenant flags from the last acceptance stay as they were;
        // CheckLicenseStatusAsync never reaches them because it stops at Enabled.
        info.Enabled = false;
        info.Status = status;
        info.ErrorMessage = message;
    }

    private static async Task<JsonElement?> ReadAnswerAsync(HttpResponseMessage response)
    {
        try
        {
            // An empty or non-JSON body throws JsonException and gives null; other exceptions
            // reach ValidateLicenseAsync's catch.
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null for a null or non-object answer and for a missing or non-string value, so a numeric
    /// message is ignored.
    /// </summary>
    private static string? Text(JsonElement? answer, string name) =>
        answer is { ValueKind: JsonValueKind.Object } a && a.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static DateTime? Date(JsonElement answer, string name) =>
        DateTime.TryParse(Text(answer, name), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var date) ? date : null;
}
