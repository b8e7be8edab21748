/*
 * Exposes admin-only HTTP endpoints that read, create or replace, and delete the update ring
 * configuration for one app, stored through EF Core. Each action first calls IsAdminAsync, which
 * finds an admin group id and asks the directory service whether the caller's object id is a
 * member of it. Upsert checks that the app and any named template exist, copies and clamps the
 * scalar settings from AppUpdateRingConfigDto, and may replace the custom ring set using
 * BuildAppUpdateRingFromDto. It then saves everything in one call and reloads the config with
 * template and custom rings sorted by RingOrder. Get returns a default shape when no config row
 * exists, and Delete removes the row.
 */
using System.Security.Claims;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Manages per-app update ring configuration: which template or custom rings
/// an app uses, and what readiness thresholds apply.
/// Routes: api/admin/apps/{appId}/update-ring-config
/// </summary>
[ApiController]
[Route("api/admin/apps/{appId}/update-ring-config")]
[Authorize]
public class AppUpdateRingConfigController : ControllerBase
{
    private readonly AppDbContext _dbContext;
    /// <summary>
    /// Supplies the admin group id first; the configuration value is only a fallback.
    /// </summary>
    private readonly IPortalSettingsService _settingsService;
    private readonly IAzureADService _azureADService;
    /// <summary>
    /// Read only in IsAdminAsync, as the fallback source of the admin group id.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<AppUpdateRingConfigController> _logger;

    public AppUpdateRingConfigController(
        AppDbContext dbContext,
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        IConfiguration configuration,
        ILogger<AppUpdateRingConfigController> logger)
    {
        _dbContext = dbContext;
        _settingsService = settingsService;
        _azureADService = azureADService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Tries the full object identifier claim URI, then the short "oid" claim, then NameIdentifier,
    /// and returns an empty string when none is present.
    /// </summary>
    private string GetUserId() =>
        User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier")
        ?? User.FindFirstValue("oid")
        ?? User.FindFirstValue(ClaimTypes.NameIdentifier)
        ?? "";

    /// <summary>
    /// Every endpoint calls this before touching the database and turns false into a 403. An empty
    /// AdminGroupId in settings counts as unset, so the configuration key is used instead. If both
    /// are empty, access is denied to everyone.
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;
        if (string.IsNullOrEmpty(adminGroupId))
        {
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }
        if (string.IsNullOrEmpty(adminGroupId))
        {
            // No admin group configured — nobody is granted admin access
            _logger.LogWarning("No admin group is configured; denying admin access to update ring config.");
            return false;
        }
        var userId = GetUserId();
        // A caller with no usable id claim is denied without a directory lookup.
        if (string.IsNullOrEmpty(userId))
        {
            return false;
        }
        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>Get the current per-app ring config.</summary>
    [HttpGet]
    public async Task<IActionResult> Get(string appId)
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { message = "Admin access required." });
        }

        // Loads both ring sources at once. The OrderBy inside Include sorts each ring collection
        // by RingOrder in the result, and the null-forgiving operator is needed because Template
        // is nullable.
        var config = await _dbContext.AppUpdateRingConfigs
            .Include(c => c.Template)
                .ThenInclude(t => t!.Rings.OrderBy(r => r.RingOrder))
                    .ThenInclude(r => r.Groups)
            .Include(c => c.CustomRings.OrderBy(r => r.RingOrder))
                .ThenInclude(r => r.Groups)
            .FirstOrDefaultAsync(c => c.AppId == appId);

        // A missing config is not an error: the client gets 200 with rings disabled, no template
        // and an empty custom ring list.
        if (config == null)
        {
            return Ok(new
            {
                appId,
                useRings = false,
                templateId = (string?)null,
                template = (object?)null,
                customRings = new List<object>()
            });
        }

        // Returns the tracked entity itself, serialized with the navigations loaded above.
        return Ok(config);
    }

    /// <summary>
    /// Create or update the per-app ring config.
    /// If UseRings is true and TemplateId is null, the provided custom rings are applied.
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> Upsert(string appId, [FromBody] AppUpdateRingConfigDto dto)
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { message = "Admin access required." });
        }

        // FindAsync looks up by primary key, so appId must be the app's key value.
        var app = await _dbContext.Apps.FindAsync(appId);
        if (app == null)
        {
            return NotFound(new { message = "App not found." });
        }

        // Validate template exists if specified
        if (!string.IsNullOrEmpty(dto.TemplateId))
        {
            // The template is checked only when a non-empty id is sent; an empty string is treated
            // like null here and at the TemplateId assignment below.
            var template = await _dbContext.UpdateRingTemplates.FindAsync(dto.TemplateId);
            if (template == null)
            {
                return BadRequest(new { message = "Template not found." });
            }
        }

        // Only the custom rings and their groups are loaded, because those are the rows that may
        // be replaced. They must be tracked for RemoveRange to delete them.
        var config = await _dbContext.AppUpdateRingConfigs
            .Include(c => c.CustomRings)
                .ThenInclude(r => r.Groups)
            .FirstOrDefaultAsync(c => c.AppId == appId);

        if (config == null)
        {
            // A new config is added to the context now, so the single SaveChangesAsync below
            // inserts it together with any rings.
            config = new AppUpdateRingConfig { AppId = appId };
            _dbContext.AppUpdateRingConfigs.Add(config);
        }

        // UseRings and TemplateId are always overwritten, while the threshold and ringless fields
        // below keep their stored values when omitted or blank.
        config.UseRings = dto.UseRings;
        config.TemplateId = string.IsNullOrEmpty(dto.TemplateId) ? null : dto.TemplateId;
        config.ModifiedAt = DateTime.UtcNow;

        // Update readiness thresholds
        if (dto.MinSuccessRatePercent.HasValue)
            config.MinSuccessRatePercent = Math.Clamp(dto.MinSuccessRatePercent.Value, 0, 100);
        // Same clamp as the success rate: 120 is stored as 100, -3 as 0, and null leaves the
        // stored value unchanged.
        if (dto.MaxFailureRatePercent.HasValue)
            config.MaxFailureRatePercent = Math.Clamp(dto.MaxFailureRatePercent.Value, 0, 100);
        // Only a lower bound applies: 0 or -4 becomes 1 hour, and 500 stays 500.
        if (dto.MinEvaluationPeriodHours.HasValue)
            config.MinEvaluationPeriodHours = Math.Max(1, dto.MinEvaluationPeriodHours.Value);

        // Update ringless deployment settings
        if (!string.IsNullOrWhiteSpace(dto.RinglessTarget))
            config.RinglessTarget = dto.RinglessTarget;
        // Unlike RinglessTarget and RinglessFilterType, a blank filter id or name clears the
        // stored value. Sending an empty RinglessFilterId therefore removes the filter.
        config.RinglessFilterId = string.IsNullOrWhiteSpace(dto.RinglessFilterId) ? null : dto.RinglessFilterId;
        config.RinglessFilterName = string.IsNullOrWhiteSpace(dto.RinglessFilterName) ? null : dto.RinglessFilterName;
        if (!string.IsNullOrWhiteSpace(dto.RinglessFilterType))
            config.RinglessFilterType = dto.RinglessFilterType;

        // If using custom rings (no template), replace the custom ring set
        if (string.IsNullOrEmpty(dto.TemplateId) && dto.CustomRings != null)
        {
            // Remove existing custom rings
            _dbContext.AppUpdateRings.RemoveRange(config.CustomRings);
            // Clearing the navigation after RemoveRange keeps the deleted rings out of the
            // collection before the new ones are added. Rings are replaced only when no template
            // is given and CustomRings is non-null. A null list keeps the existing rings, and an
            // empty list deletes them all.
            config.CustomRings.Clear();

            // Add new custom rings
            foreach (var ringDto in dto.CustomRings.OrderBy(r => r.RingOrder))
            {
                // The input is processed in RingOrder order, but the values are not renumbered, so
                // gaps or duplicates are stored as sent. Each ring gets config.Id and is also
                // added to the navigation collection.
                var ring = BuildAppUpdateRingFromDto(ringDto, config.Id);
                config.CustomRings.Add(ring);
            }
        }

        // One save commits the config changes, the ring removals and the ring additions together.
        await _dbContext.SaveChangesAsync();

        // "custom" is logged in place of a null TemplateId.
        _logger.LogInformation("Updated ring config for app {AppId}: UseRings={UseRings}, TemplateId={TemplateId}",
            appId, config.UseRings, config.TemplateId ?? "custom");

        // Reload with includes so the response is complete
        var updated = await _dbContext.AppUpdateRingConfigs
            .Include(c => c.Template)
                .ThenInclude(t => t!.Rings.OrderBy(r => r.RingOrder))
                    .ThenInclude(r => r.Groups)
            .Include(c => c.CustomRings.OrderBy(r => r.RingOrder))
                .ThenInclude(r => r.Groups)
            .FirstOrDefaultAsync(c => c.AppId == appId);

        // The config is reloaded so the response includes the template's rings, which the earlier
        // query did not load.
        return Ok(updated);
    }

    /// <summary>Delete the ring config (revert to legacy immediate-deploy).</summary>
    [HttpDelete]
    public async Task<IActionResult> Delete(string appId)
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { message = "Admin access required." });
        }

        // Loaded without includes; only the config row is removed explicitly.
        var config = await _dbContext.AppUpdateRingConfigs
            .FirstOrDefaultAsync(c => c.AppId == appId);

        // Deleting a config that does not exist still returns 200, so repeated deletes are
        // harmless.
        if (config == null)
        {
            return Ok(new { message = "No ring config to remove." });
        }

        _dbContext.AppUpdateRingConfigs.Remove(config);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Removed ring config for app {AppId}", appId);

        return Ok(new { message = "Ring config removed. Updates will deploy immediately." });
    }

    /// <summary>
    /// RingOrder, trimmed Name and DelayDays are always set. Optional value fields left null, and
    /// string fields left blank, keep whatever defaults the AppUpdateRing entity starts with.
    /// </summary>
    private static AppUpdateRing BuildAppUpdateRingFromDto(RingDto ringDto, string configId)
    {
        var r = new AppUpdateRing
        {
            AppUpdateRingConfigId = configId,
            RingOrder = ringDto.RingOrder,
            Name = ringDto.Name.Trim(),
            DelayDays = ringDto.DelayDays
        };
        if (ringDto.AvailableAfterDays.HasValue)
            r.AvailableAfterDays = ringDto.AvailableAfterDays.Value;
        if (!string.IsNullOrWhiteSpace(ringDto.AvailableAtTime))
            r.AvailableAtTime = ringDto.AvailableAtTime;
        // Unlike the other optional fields, DeadlineAfterDays is copied even when null, so
        // omitting it stores null.
        r.DeadlineAfterDays = ringDto.DeadlineAfterDays;
        if (!string.IsNullOrWhiteSpace(ringDto.DeadlineAtTime))
            r.DeadlineAtTime = ringDto.DeadlineAtTime;
        if (ringDto.UseDeviceTimeZone.HasValue)
            r.UseDeviceTimeZone = ringDto.UseDeviceTimeZone.Value;
        if (!string.IsNullOrWhiteSpace(ringDto.InstallBehavior))
            r.InstallBehavior = ringDto.InstallBehavior;
        if (!string.IsNullOrWhiteSpace(ringDto.DeviceRestartBehavior))
            r.DeviceRestartBehavior = ringDto.DeviceRestartBehavior;
        if (!string.IsNullOrWhiteSpace(ringDto.EndUserNotification))
            r.EndUserNotification = ringDto.EndUserNotification;
        if (!string.IsNullOrWhiteSpace(ringDto.DeliveryOptimizationPriority))
            r.DeliveryOptimizationPriority = ringDto.DeliveryOptimizationPriority;
        if (ringDto.RestartGracePeriodEnabled.HasValue)
            r.RestartGracePeriodEnabled = ringDto.RestartGracePeriodEnabled.Value;
        if (ringDto.RestartGracePeriodMinutes.HasValue)
            r.RestartGracePeriodMinutes = ringDto.RestartGracePeriodMinutes.Value;
        if (ringDto.RestartCountdownMinutes.HasValue)
            r.RestartCountdownMinutes = ringDto.RestartCountdownMinutes.Value;
        if (ringDto.AllowSnoozeRestart.HasValue)
            r.AllowSnoozeRestart = ringDto.AllowSnoozeRestart.Value;
        if (ringDto.SnoozeDurationMinutes.HasValue)
            r.SnoozeDurationMinutes = ringDto.SnoozeDurationMinutes.Value;
        // FilterId and FilterName are normalized from blank to null, while FilterType is set only
        // when non-blank.
        r.FilterId = string.IsNullOrWhiteSpace(ringDto.FilterId) ? null : ringDto.FilterId;
        r.FilterName = string.IsNullOrWhiteSpace(ringDto.FilterName) ? null : ringDto.FilterName;
        if (!string.IsNullOrWhiteSpace(ringDto.FilterType))
            r.FilterType = ringDto.FilterType;

        // A null Groups list gives a ring with no groups. Group ids are copied as sent, without
        // deduplication or a directory lookup, and each group takes the ring's Id as it stands at
        // construction.
        foreach (var g in ringDto.Groups ?? new List<RingGroupDto>())
        {
            r.Groups.Add(new AppUpdateRingGroup
            {
                AppUpdateRingId = r.Id,
                EntraGroupId = g.EntraGroupId,
                EntraGroupName = g.EntraGroupName
            });
        }

        return r;
    }
}

/// <summary>DTO for upserting app-level ring config with optional custom rings.</summary>
public class AppUpdateRingConfigDto
{
    /// <summary>Whether the app uses update rings at all.</summary>
    public bool UseRings { get; set; } = false;

    /// <summary>Template ID to inherit rings from (null = use custom rings below).</summary>
    public string? TemplateId { get; set; }

    /// <summary>Minimum install success rate (0-100) before promoting to next ring.</summary>
    public int? MinSuccessRatePercent { get; set; }

    /// <summary>Maximum install failure rate (0-100) before blocking promotion.</summary>
    public int? MaxFailureRatePercent { get; set; }

    /// <summary>Minimum hours a ring must be active before eligible for promotion.</summary>
    public int? MinEvaluationPeriodHours { get; set; }

    /// <summary>Ringless deployment target: "AllDevices", "AllLicensedUsers", or a custom group name. Null = AllDevices.</summary>
    public string? RinglessTarget { get; set; }

    /// <summary>Intune assignment filter ID (e.g., Windows autopilot device) to constrict the ringless gate. Null = none.</summary>
    public string? RinglessFilterId { get; set; }

    /// <summary>Display name of the ringless assignment filter.</summary>
    public string? RinglessFilterName { get; set; }

    /// <summary>Filter scope type: "Include" or "Exclude".</summary>
    public string? RinglessFilterType { get; set; }

    /// <summary>Custom rings (only used when TemplateId is null).</summary>
    public List<RingDto>? CustomRings { get; set; }
}

/// <summary>One custom ring; optional fields left empty keep the ring's defaults.</summary>
public class RingDto
{
    /// <summary>
    /// Upsert sorts incoming rings on this value before building them.
    /// </summary>
    public int RingOrder { get; set; }
    /// <summary>
    /// Trimmed of surrounding whitespace when the ring is built.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public int DelayDays { get; set; }
    public int? AvailableAfterDays { get; set; }
    public string? AvailableAtTime { get; set; }
    /// <summary>
    /// Omitting this clears the stored deadline, because the builder copies it even when null.
    /// </summary>
    public int? DeadlineAfterDays { get; set; }
    public string? DeadlineAtTime { get; set; }
    public bool? UseDeviceTimeZone { get; set; }
    public string? InstallBehavior { get; set; }
    public string? DeviceRestartBehavior { get; set; }
    public string? EndUserNotification { get; set; }
    public string? DeliveryOptimizationPriority { get; set; }
    public bool? RestartGracePeriodEnabled { get; set; }
    public int? RestartGracePeriodMinutes { get; set; }
    public int? RestartCountdownMinutes { get; set; }
    public bool? AllowSnoozeRestart { get; set; }
    public int? SnoozeDurationMinutes { get; set; }
    public string? FilterId { get; set; }
    public string? FilterName { get; set; }
    public string? FilterType { get; set; }
    /// <summary>
    /// Null is treated as an empty group list.
    /// </summary>
    public List<RingGroupDto>? Groups { get; set; }
}

/// <summary>An Entra group a ring targets.</summary>
public class RingGroupDto
{
    /// <summary>
    /// Stored as given; Upsert does not check it against the directory.
    /// </summary>
    public string EntraGroupId { get; set; } = string.Empty;
    public string EntraGroupName { get; set; } = string.Empty;
}
