/*
 * Talks to Intune through Microsoft Graph beta and maps its JSON onto the portal's models. Every
 * call goes through SendAsync, which gets a token for each request and returns the status and the
 * parsed body. GetAllPagesAsync follows next links for lists, and EnsureSuccess turns failure
 * statuses into exceptions where a method doesn't handle them itself. SyncAppsFromIntuneAsync
 * merges Intune's apps into the Apps table. The assignment methods build targets and Win32
 * settings with Target, Win32Settings and At, then post them through CreateAssignmentAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Azure.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Intune through the Graph beta endpoints (apps, assignments, filters, managed devices and install
/// states), called with the app's own token as Win32AppService does.
/// </summary>
public class IntuneService : IIntuneService
{
    private readonly AppDbContext _dbContext;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TokenCredential _tokenCredential;
    private readonly ILogger<IntuneService> _logger;
    /// <summary>
    /// Uses Graph:BaseUrl, or the public Graph host, with any trailing slash dropped and /beta
    /// added.
    /// </summary>
    private readonly string _betaBaseUrl;

    public IntuneService(
        AppDbContext dbContext,
        IHttpClientFactory httpClientFactory,
        TokenCredential tokenCredential,
        IConfiguration configuration,
        ILogger<IntuneService> logger)
    {
        _dbContext = dbContext;
        _httpClientFactory = httpClientFactory;
        _tokenCredential = tokenCredential;
        _logger = logger;
        _betaBaseUrl = $"{(configuration["Graph:BaseUrl"] ?? "https://graph.microsoft.com").TrimEnd('/')}/beta";
    }

    /// <summary>
    /// Categories are expanded so MapApp can read the first category's name; every page is loaded
    /// before mapping.
    /// </summary>
    public async Task<IEnumerable<App>> GetAllAppsAsync() =>
        (await GetAllPagesAsync("deviceAppManagement/mobileApps?$expand=categories")).Select(MapApp).ToList();

    /// <summary>
    /// A 404 gives null; any other failure throws through EnsureSuccess.
    /// </summary>
    public async Task<App?> GetAppByIdAsync(string intuneAppId)
    {
        var (status, body) = await SendAsync(HttpMethod.Get, $"deviceAppManagement/mobileApps/{intuneAppId}?$expand=categories");
        if (status == HttpStatusCode.NotFound)
        {
            return null;
        }
        EnsureSuccess(status, body);
        return MapApp(body!.AsObject());
    }

    /// <summary>
    /// Adds apps new in Intune (hidden until an admin makes them visible, which creates their group
    /// and assignment) and refreshes the Intune fields of known ones. A full sync also removes the
    /// apps that are gone from Intune.
    /// </summary>
    public async Task<IntuneAppSyncResult> SyncAppsFromIntuneAsync(bool forceFullSync = false)
    {
        var result = new IntuneAppSyncResult { IsFullSync = forceFullSync };
        // If any Intune page fails this throws, before anything in the database changes.
        var intuneApps = (await GetAllAppsAsync()).ToList();
        // These rows are tracked, so the field changes below are saved by the single SaveChanges
        // at the end.
        var apps = await _dbContext.Apps.ToListAsync();
        // A lookup gives an empty sequence for an unknown key, so no key check is needed. If
        // several rows share one Intune id, only the first is refreshed.
        var existing = apps.ToLookup(a => a.IntuneAppId);
        // Only jobs that produced an Intune app are loaded, untracked since they are only read.
        var jobs = await _dbContext.PackagingJobs.AsNoTracking().Where(j => j.IntuneAppId != null).ToListAsync();
        // Intune apps a portal app holds or has held: its recorded versions, its update jobs' apps
        // and the Update apps of its update deployments.
        var held = (await _dbContext.AppVersionHistories.Select(v => v.IntuneAppId).ToListAsync())
            .Concat(jobs.Where(j => j.ParentAppId != null).Select(j => j.IntuneAppId))
            .Concat(await _dbContext.UpdateDeployments.Select(d => d.UpdateIntuneAppId).ToListAsync())
            .ToHashSet();

        foreach (var intuneApp in intuneApps)
        {
            // Handles three cases. A known Intune id refreshes that row. An id in held, or one
            // equal to an existing row's key, is skipped and left out of SyncedApps. MapApp sets
            // Id to the Intune id, so FindAsync catches a row first made for this Intune app whose
            // IntuneAppId has since moved; adding a second row with that key would make the save
            // fail. Anything else becomes a new row.
            var app = existing[intuneApp.IntuneAppId].FirstOrDefault();
            if (app != null)
            {
                app.DisplayName = intuneApp.DisplayName;
                app.Description = intuneApp.Description;
                app.Publisher = intuneApp.Publisher;
                // Keeps the stored version when Intune reports none.
                app.Version = intuneApp.Version ?? app.Version;
                // Category and icon are only filled when blank, so values set in the portal
                // survive a sync.
                app.Category ??= intuneApp.Category;
                app.IconBase64 ??= intuneApp.IconBase64;
                app.IconContentType ??= intuneApp.IconContentType;
                app.IntuneAppType = intuneApp.IntuneAppType;
                app.Platform = intuneApp.Platform;
                app.IsSupportedAppType = intuneApp.IsSupportedAppType;
                app.BundleId = intuneApp.BundleId;
                app.MinimumOsVersion = intuneApp.MinimumOsVersion;
                app.StoreUrl = intuneApp.StoreUrl;
                app.LastSyncDate = DateTime.UtcNow;
                result.Updated++;
            }
            else if (held.Contains(intuneApp.IntuneAppId) || await _dbContext.Apps.FindAsync(intuneApp.Id) != null)
            {
                // Another version of a portal app that now points elsewhere (after an update or a
                // rollback) belongs to that app and gets no row of its own.
                continue;
            }
            else
            {
                // The mapped App itself becomes the new row, keyed by its Intune id.
                app = intuneApp;
                app.IsVisible = false;
                // An app published by a packaging job is tracked for Winget updates from that job's
                // package (custom MSI uploads have none) and keeps the job's version.
                var job = jobs.FirstOrDefault(j => j.IntuneAppId == app.IntuneAppId && j.Status == PackagingJobStatus.Completed);
                // A job that uploaded its own MSI gives no winget id, and no job gives none
                // either. A job with WingetPackageId X and no blob URL makes X the tracked
                // package.
                app.SourceWingetPackageId = job?.UploadedMsiBlobUrl == null ? job?.WingetPackageId : null;
                app.Version ??= job?.PackageVersion;
                _dbContext.Apps.Add(app);
                result.Added++;
            }
            result.SyncedApps.Add(app);
        }

        if (forceFullSync)
        {
            // Only a full sync deletes: every stored app whose IntuneAppId is missing from the
            // list just loaded is removed.
            var intuneIds = intuneApps.Select(a => a.IntuneAppId).ToHashSet();
            var gone = apps.Where(a => !intuneIds.Contains(a.IntuneAppId)).ToList();
            _dbContext.Apps.RemoveRange(gone);
            result.Removed = gone.Count;
        }

        // A single save commits the adds, refreshes and deletes together.
        await _dbContext.SaveChangesAsync();
        _logger.LogInformation("Intune sync: {Added} added, {Updated} updated, {Removed} removed",
            result.Added, result.Updated, result.Removed);
        return result;
    }

    /// <summary>
    /// Returns only the device ids; unlike the method below, a failure throws.
    /// </summary>
    public async Task<IEnumerable<string>> GetUserDevicesAsync(string userId) =>
        (await GetAllPagesAsync($"users/{userId}/managedDevices")).Select(d => (string)d["id"]!).ToList();

    /// <summary>
    /// A failure comes back as an empty list plus the exception's message, not as an exception.
    /// </summary>
    public async Task<(IEnumerable<ManagedDevice> Devices, string? Error)> GetUserDevicesWithDetailsAsync(string userId)
    {
        try
        {
            var devices = await GetAllPagesAsync($"users/{userId}/managedDevices");
            return (devices.Select(d => new ManagedDevice
            {
                Id = (string)d["id"]!,
                DeviceName = (string?)d["deviceName"],
                OperatingSystem = (string?)d["operatingSystem"],
                OsVersion = (string?)d["osVersion"],
                AzureADDeviceId = (string?)d["azureADDeviceId"],
                LastSyncDateTime = (DateTime?)d["lastSyncDateTime"]
            }).ToList(), null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting managed devices of user {UserId}", userId);
            return (Enumerable.Empty<ManagedDevice>(), ex.Message);
        }
    }

    /// <summary>
    /// A required assignment to the app's group, with the app's filter and deployment settings.
    /// </summary>
    public Task<CreateAssignmentResult> CreateAppAssignmentAsync(string intuneAppId, string groupId, AssignmentType assignmentType, App? appSettings = null)
    {
        // The app's filter is sent only when there is a filter id and FilterType reads Include or
        // Exclude. Without appSettings there is neither a filter nor settings.
        var target = Target("#microsoft.graph.groupAssignmentTarget", groupId,
            appSettings?.FilterId, appSettings?.FilterType.ToString());
        JsonObject? settings = null;
        // Only types ending in win32LobApp, such as #microsoft.graph.win32LobApp, get Win32
        // settings; other apps send null settings.
        if (appSettings?.IntuneAppType?.EndsWith("win32LobApp", StringComparison.OrdinalIgnoreCase) == true)
        {
            settings = Win32Settings(
                appSettings.EndUserNotification.ToString(),
                appSettings.DeliveryOptimizationPriority.ToString(),
                appSettings.RestartGracePeriodEnabled,
                appSettings.RestartGracePeriodMinutes,
                appSettings.RestartCountdownMinutes,
                appSettings.AllowSnoozeRestart,
                appSettings.SnoozeDurationMinutes);
        }
        return CreateAssignmentAsync(intuneAppId, target, settings);
    }

    /// <summary>
    /// A ring's required assignment: to all users, all devices or the ring's group, available
    /// AvailableAfterDays after startDate and due DeadlineAfterDays after it.
    /// </summary>
    public Task<CreateAssignmentResult> CreateRingAssignmentAsync(
        string intuneAppId,
        UpdateDeploymentRing ring,
        string? entraGroupId,
        string? entraGroupName,
        DateTime startDate)
    {
        // Any TargetType other than AllUsers or AllDevices is treated as a group target and uses
        // entraGroupId.
        var targetType = ring.TargetType switch
        {
            "AllUsers" => "#microsoft.graph.allLicensedUsersAssignmentTarget",
            "AllDevices" => "#microsoft.graph.allDevicesAssignmentTarget",
            _ => "#microsoft.graph.groupAssignmentTarget"
        };
        var settings = Win32Settings(ring.EndUserNotification, ring.DeliveryOptimizationPriority,
            ring.RestartGracePeriodEnabled, ring.RestartGracePeriodMinutes, ring.RestartCountdownMinutes,
            ring.AllowSnoozeRestart, ring.SnoozeDurationMinutes);
        // For example, AvailableAfterDays 2 with AvailableAtTime 09:00 makes the app available at
        // 09:00 two days after startDate. DeadlineAfterDays 5 with no DeadlineAtTime sets the
        // deadline five days after startDate, at startDate's own time of day. With no
        // DeadlineAfterDays the deadline is sent as null.
        settings["installTimeSettings"] = new JsonObject
        {
            ["useLocalTime"] = ring.UseDeviceTimeZone,
            ["startDateTime"] = At(startDate.AddDays(ring.AvailableAfterDays), ring.AvailableAtTime),
            ["deadlineDateTime"] = ring.DeadlineAfterDays.HasValue
                ? At(startDate.AddDays(ring.DeadlineAfterDays.Value), ring.DeadlineAtTime)
                : null
        };
        _logger.LogInformation("Assigning app {AppId} to ring {Ring} ({Target} {Group})",
            intuneAppId, ring.RingName, ring.TargetType, entraGroupName);
        // Target drops entraGroupId for the all-users and all-devices targets.
        return CreateAssignmentAsync(intuneAppId, Target(targetType, entraGroupId, ring.FilterId, ring.FilterType), settings);
    }

    /// <summary>
    /// Returns true for any 2xx status; a failure is neither logged nor thrown.
    /// </summary>
    public async Task<bool> DeleteAppAssignmentAsync(string intuneAppId, string assignmentId)
    {
        var (status, _) = await SendAsync(HttpMethod.Delete, $"deviceAppManagement/mobileApps/{intuneAppId}/assignments/{assignmentId}");
        return IsSuccess(status);
    }

    /// <summary>
    /// Same as above, except that a failure is logged with Graph's response body.
    /// </summary>
    public async Task<bool> DeleteMobileAppAsync(string intuneAppId)
    {
        var (status, body) = await SendAsync(HttpMethod.Delete, $"deviceAppManagement/mobileApps/{intuneAppId}");
        if (!IsSuccess(status))
        {
            _logger.LogWarning("Deleting Intune app {AppId} failed: {Status} {Body}", intuneAppId, status, body?.ToJsonString());
        }
        return IsSuccess(status);
    }

    /// <summary>
    /// Assignment filters; a platform (such as Windows or iOS) keeps those whose Intune platform
    /// starts with it.
    /// </summary>
    public async Task<IEnumerable<IntuneFilter>> GetFiltersAsync(string? platform = null)
    {
        var filters = (await GetAllPagesAsync("deviceManagement/assignmentFilters")).Select(f => new IntuneFilter
        {
            Id = (string)f["id"]!,
            DisplayName = (string?)f["displayName"] ?? string.Empty,
            Description = (string?)f["description"],
            Platform = (string?)f["platform"],
            Rule = (string?)f["rule"]
        });
        // A platform of Windows keeps filters such as windows10AndLater, ignoring case; a null or
        // empty platform keeps every filter.
        return filters
            .Where(f => string.IsNullOrEmpty(platform) || f.Platform?.StartsWith(platform, StringComparison.OrdinalIgnoreCase) == true)
            .ToList();
    }

    public async Task SetFeaturedAsync(string intuneAppId, bool isFeatured)
    {
        // Graph wants the app's own type on a mobile app update.
        var (status, app) = await SendAsync(HttpMethod.Get, $"deviceAppManagement/mobileApps/{intuneAppId}");
        EnsureSuccess(status, app);
        var patch = new JsonObject { ["@odata.type"] = (string?)app!["@odata.type"], ["isFeatured"] = isFeatured };
        var (patchStatus, body) = await SendAsync(HttpMethod.Patch, $"deviceAppManagement/mobileApps/{intuneAppId}", patch);
        EnsureSuccess(patchStatus, body);
    }

    public async Task<int> GetManagedDeviceCountAsync()
    {
        // $count=true asks Graph for the total, while $top=1 with $select=id keeps the page to one
        // small item.
        var (status, body) = await SendAsync(HttpMethod.Get, "deviceManagement/managedDevices?$count=true&$top=1&$select=id");
        EnsureSuccess(status, body);
        // Without @odata.count, the result is the size of that one-item page.
        return (int?)body!["@odata.count"] ?? body["value"]!.AsArray().Count;
    }

    /// <summary>
    /// The app's install state on the given device, or else on the first device of the given user
    /// (matched on the status's user principal name).
    /// </summary>
    public async Task<AppInstallStatusResult> GetAppInstallStatusAsync(string intuneAppId, string? userId, string? deviceId)
    {
        var result = new AppInstallStatusResult { IntuneAppId = intuneAppId, UserId = userId, DeviceId = deviceId };
        try
        {
            // Every call reads all of the app's device statuses, page by page.
            var statuses = await GetAllPagesAsync($"deviceAppManagement/mobileApps/{intuneAppId}/deviceStatuses");
            // With a deviceId the user is ignored. Without one, userId must equal a status's user
            // principal name (ignoring case), and the first match wins.
            var status = statuses.FirstOrDefault(s => deviceId != null
                ? (string?)s["deviceId"] == deviceId
                : string.Equals((string?)s["userPrincipalName"], userId, StringComparison.OrdinalIgnoreCase));
            // No match, a missing state or any other state gives NotApplicable; failed and
            // uninstallFailed both count as InstallFailed.
            result.Status = ((string?)status?["installState"])?.ToLowerInvariant() switch
            {
                "installed" => InstallStatus.Installed,
                "failed" or "uninstallfailed" => InstallStatus.InstallFailed,
                "pendinginstall" => InstallStatus.PendingInstall,
                _ => InstallStatus.NotApplicable
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading install status of app {AppId}", intuneAppId);
            // On failure, Status keeps the enum's default value.
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    public async Task<IEnumerable<AppInstallStatusResult>> GetAppInstallStatusBatchAsync(
        IEnumerable<(string IntuneAppId, string? UserId, string? DeviceId)> requests)
    {
        var results = new List<AppInstallStatusResult>();
        // Runs one request at a time, and each one fetches that app's statuses again. A failure is
        // recorded in its own result and doesn't stop the rest.
        foreach (var (intuneAppId, userId, deviceId) in requests)
        {
            results.Add(await GetAppInstallStatusAsync(intuneAppId, userId, deviceId));
        }
        return results;
    }

    /// <summary>
    /// Maps one Graph mobileApp object to an App whose Id and IntuneAppId are both the Graph id;
    /// SyncAppsFromIntuneAsync relies on that key.
    /// </summary>
    private static App MapApp(JsonObject graphApp)
    {
        var odataType = (string?)graphApp["@odata.type"];
        var (platform, isSupported, _) = App.GetAppTypeInfo(odataType);
        var id = (string)graphApp["id"]!;
        return new App
        {
            Id = id,
            IntuneAppId = id,
            DisplayName = (string?)graphApp["displayName"] ?? string.Empty,
            Description = (string?)graphApp["description"],
            Publisher = (string?)graphApp["publisher"],
            Version = (string?)graphApp["displayVersion"] ?? (string?)graphApp["version"],
            Category = (string?)graphApp["categories"]?.AsArray().FirstOrDefault()?["displayName"],
            IconBase64 = (string?)graphApp["largeIcon"]?["value"],
            IconContentType = (string?)graphApp["largeIcon"]?["type"],
            IsFeatured = (bool?)graphApp["isFeatured"] ?? false,
            IntuneAppType = odataType,
            Platform = platform,
            IsSupportedAppType = isSupported,
            BundleId = (string?)graphApp["bundleId"],
            MinimumOsVersion = (string?)graphApp["minimumSupportedWindowsRelease"],
            StoreUrl = (string?)graphApp["appStoreUrl"] ?? (string?)graphApp["appUrl"],
            CreatedDate = (DateTime?)graphApp["createdDateTime"] ?? DateTime.UtcNow,
            LastSyncDate = DateTime.UtcNow
        };
    }

    /// <summary>
    /// groupId is written only for a group target. A filter is written only with a filter id and
    /// FilterType Include or Exclude, lowered to include or exclude.
    /// </summary>
    private static JsonObject Target(string type, string? groupId, string? filterId, string? filterType)
    {
        var target = new JsonObject { ["@odata.type"] = type };
        if (type == "#microsoft.graph.groupAssignmentTarget")
        {
            target["groupId"] = groupId;
        }
        if (!string.IsNullOrEmpty(filterId) && filterType is "Include" or "Exclude")
        {
            target["deviceAndAppManagementAssignmentFilterId"] = filterId;
            target["deviceAndAppManagementAssignmentFilterType"] = filterType.ToLowerInvariant();
        }
        return target;
    }

    /// <summary>
    /// restartSettings is null when the grace period is off, and the snooze duration is null when
    /// snoozing is off.
    /// </summary>
    private static JsonObject Win32Settings(string notifications, string deliveryPriority, bool restartGrace,
        int graceMinutes, int countdownMinutes, bool allowSnooze, int snoozeMinutes) => new()
    {
        ["@odata.type"] = "#microsoft.graph.win32LobAppAssignmentSettings",
        ["notifications"] = CamelCase(notifications),
        ["deliveryOptimizationPriority"] = CamelCase(deliveryPriority),
        ["restartSettings"] = restartGrace
            ? new JsonObject
            {
                ["gracePeriodInMinutes"] = graceMinutes,
                ["countdownDisplayBeforeRestartInMinutes"] = countdownMinutes,
                ["restartNotificationSnoozeDurationInMinutes"] = allowSnooze ? snoozeMinutes : null
            }
            : null
    };

    /// <summary>
    /// Lowers the first letter to give Graph's form of an enum name, so ShowAll becomes showAll;
    /// null or empty passes through unchanged.
    /// </summary>
    private static string CamelCase(string value) => string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    /// <summary>
    /// A date with an optional "HH:mm" time of day, in Graph's date-time format.
    /// </summary>
    private static string At(DateTime date, string? timeOfDay)
    {
        // The parsed time replaces date's time of day; text that TimeSpan can't parse keeps date
        // as it is.
        var at = TimeSpan.TryParse(timeOfDay, out var time) ? date.Date + time : date;
        // Z is appended as literal text whatever the DateTime's kind.
        return at.ToString("yyyy-MM-ddTHH:mm:ss'Z'");
    }

    private async Task<CreateAssignmentResult> CreateAssignmentAsync(string intuneAppId, JsonObject target, JsonObject? settings)
    {
        // Every assignment made through here has the required intent.
        var assignment = new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.mobileAppAssignment",
            ["intent"] = "required",
            ["target"] = target,
            ["settings"] = settings
        };
        var (status, body) = await SendAsync(HttpMethod.Post, $"deviceAppManagement/mobileApps/{intuneAppId}/assignments", assignment);
        if (!IsSuccess(status))
        {
            _logger.LogWarning("Creating an assignment for app {AppId} failed: {Status} {Body}", intuneAppId, status, body?.ToJsonString());
            // The error carries Graph's error message, or the status name when the body has none.
            return new CreateAssignmentResult { Success = false, ErrorMessage = (string?)body?["error"]?["message"] ?? status.ToString() };
        }
        return new CreateAssignmentResult { Success = true, AssignmentId = (string?)body?["id"] };
    }

    private async Task<List<JsonObject>> GetAllPagesAsync(string path)
    {
        var items = new List<JsonObject>();
        string? url = $"{_betaBaseUrl}/{path}";
        while (url != null)
        {
            var (status, body) = await SendAsync(HttpMethod.Get, url);
            EnsureSuccess(status, body);
            items.AddRange(body!["value"]!.AsArray().Select(v => v!.AsObject()));
            url = (string?)body["@odata.nextLink"];
        }
        return items;
    }

    private async Task<(HttpStatusCode Status, JsonNode? Body)> SendAsync(HttpMethod method, string pathOrUrl, JsonNode? content = null)
    {
        // Absolute URLs, such as next links, pass through unchanged; anything else is taken as a
        // path under the beta base.
        var url = pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? pathOrUrl : $"{_betaBaseUrl}/{pathOrUrl}";
        // A token for Graph's .default scope is requested from the injected credential on every
        // call.
        var token = await _tokenCredential.GetTokenAsync(new TokenRequestContext(["https://graph.microsoft.com/.default"]), default);
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
        if (content != null)
        {
            request.Content = new StringContent(content.ToJsonString(), Encoding.UTF8, "application/json");
        }

        using var httpClient = _httpClientFactory.CreateClient();
        using var response = await httpClient.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives null; a body that isn't JSON makes JsonNode.Parse throw.
        return (response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text));
    }

    /// <summary>
    /// Any 2xx status counts as success.
    /// </summary>
    private static bool IsSuccess(HttpStatusCode status) => (int)status is >= 200 and < 300;

    private static void EnsureSuccess(HttpStatusCode status, JsonNode? body)
    {
        if (!IsSuccess(status))
        {
            // Graph's error message, when the body has one, goes into the exception text.
            throw new InvalidOperationException($"Graph API error: {status} - {(string?)body?["error"]?["message"]}");
        }
    }
}
