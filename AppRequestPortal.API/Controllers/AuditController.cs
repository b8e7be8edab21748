/*
 * Serves the audit log to the frontend: a paged, filtered listing, the distinct action and entity
 * type values for filter lists, and a CSV export. GetLogs and ExportLogs share the same gate: a
 * caller without an object id claim gets 401, and when portal settings hold an AdminGroupId, a
 * caller outside that group gets 403. The actions and entity-types endpoints only need an
 * authenticated caller. All reads go through the audit service, and the export builds its CSV in
 * memory.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AppRequestPortal.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AuditController : ControllerBase
{
    private readonly IAuditService _auditService;
    private readonly AppDbContext _dbContext;
    private readonly IPortalSettingsService _settingsService;
    private readonly IAzureADService _azureADService;

    public AuditController(
        IAuditService auditService,
        AppDbContext dbContext,
        IPortalSettingsService settingsService,
        IAzureADService azureADService)
    {
        _auditService = auditService;
        _dbContext = dbContext;
        _settingsService = settingsService;
        _azureADService = azureADService;
    }

    [HttpGet]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string? userId = null,
        [FromQuery] string? userEmail = null,
        [FromQuery] string? action = null,
        [FromQuery] string? entityType = null,
        [FromQuery] string? entityId = null,
        [FromQuery] string? search = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // The full objectidentifier claim URI is tried before the short "oid" form, and a token
        // carrying neither is turned away before any settings or group lookup.
        var currentUserId = User.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier")?.Value
                         ?? User.FindFirst("oid")?.Value;

        if (string.IsNullOrEmpty(currentUserId))
        {
            return Unauthorized();
        }

        // Group membership is checked only when the stored settings name an admin group, with no
        // configuration fallback; if AdminGroupId is empty, any caller with an object id may read
        // the logs.
        var settings = await _settingsService.GetSettingsAsync();
        if (!string.IsNullOrEmpty(settings.AdminGroupId))
        {
            var isAdminInGroup = await _azureADService.IsUserInGroupAsync(currentUserId, settings.AdminGroupId);
            if (!isAdminInGroup)
            {
                return Forbid();
            }
        }

        // Page is passed through as given, while pageSize is capped: 500 becomes 100, and 20 stays
        // 20.
        var query = new AuditLogQuery
        {
            UserId = userId,
            UserEmail = userEmail,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            SearchTerm = search,
            FromDate = fromDate,
            ToDate = toDate,
            Page = page,
            PageSize = Math.Min(pageSize, 100)
        };

        var result = await _auditService.GetLogsAsync(query);

        // Each entry is reduced to a fixed set of fields, and the paging totals come straight from
        // the service result.
        return Ok(new
        {
            logs = result.Items.Select(a => new
            {
                a.Id,
                a.UserId,
                a.UserEmail,
                a.Action,
                a.EntityType,
                a.EntityId,
                a.Details,
                a.Timestamp,
                a.IpAddress
            }),
            result.TotalCount,
            result.Page,
            result.PageSize,
            result.TotalPages
        });
    }

    /// <summary>
    /// No admin-group check here, so any authenticated caller can list the distinct action values.
    /// </summary>
    [HttpGet("actions")]
    public async Task<IActionResult> GetActionTypes()
    {
        var actions = await _auditService.GetActionTypesAsync();
        return Ok(actions);
    }

    [HttpGet("entity-types")]
    public async Task<IActionResult> GetEntityTypes()
    {
        var types = await _auditService.GetEntityTypesAsync();
        return Ok(types);
    }

    /// <summary>
    /// Uses the same claim and admin-group gate as GetLogs, but accepts only the action, entity
    /// type and date filters.
    /// </summary>
    [HttpGet("export")]
    public async Task<IActionResult> ExportLogs(
        [FromQuery] string? action = null,
        [FromQuery] string? entityType = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        var currentUserId = User.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier")?.Value
                         ?? User.FindFirst("oid")?.Value;

        if (string.IsNullOrEmpty(currentUserId))
        {
            return Unauthorized();
        }

        var settings = await _settingsService.GetSettingsAsync();
        if (!string.IsNullOrEmpty(settings.AdminGroupId))
        {
            var isAdminInGroup = await _azureADService.IsUserInGroupAsync(currentUserId, settings.AdminGroupId);
            if (!isAdminInGroup)
            {
                return Forbid();
            }
        }

        // Export up to PageSize 10000 logs with filters
        var query = new AuditLogQuery
        {
            Action = action,
            EntityType = entityType,
            FromDate = fromDate,
            ToDate = toDate,
            Page = 1,
            PageSize = 10000
        };

        // Only the first page is fetched, so an export is capped at 10000 rows.
        var result = await _auditService.GetLogsAsync(query);

        var csv = new System.Text.StringBuilder();
        csv.AppendLine("Timestamp,User Email,Action,Entity Type,Entity ID,Details,IP Address");

        foreach (var log in result.Items)
        {
            // Double quotes inside Details are doubled so the quoted field stays a single CSV
            // cell, e.g. say "hi" becomes say ""hi"".
            var details = log.Details?.Replace("\"", "\"\"") ?? "";
            csv.AppendLine($"\"{log.Timestamp:yyyy-MM-dd HH:mm:ss}\",\"{log.UserEmail}\",\"{log.Action}\",\"{log.EntityType}\",\"{log.EntityId}\",\"{details}\",\"{log.IpAddress}\"");
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(csv.ToString());
        // The download name carries the current UTC date, not the range of the exported logs.
        return File(bytes, "text/csv", $"audit-logs-{DateTime.UtcNow:yyyy-MM-dd}.csv");
    }
}
