/*
 * Appends audit entries and pages through them. LogAsync adds and saves one row. GetLogsAsync
 * applies each filter that is set, then counts the rows and fetches one page. The two list methods
 * return the distinct actions and entity types, sorted.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Writes audit entries to AuditLogs and reads them back, newest first.
/// </summary>
public class AuditService : IAuditService
{
    private readonly AppDbContext _dbContext;

    public AuditService(AppDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Saves at once, and any other changes already pending on the same AppDbContext are saved in
    /// this call too.
    /// </summary>
    public async Task LogAsync(string userId, string userEmail, string action, string entityType, string? entityId, string? details = null, string? ipAddress = null)
    {
        _dbContext.AuditLogs.Add(new AuditLog
        {
            UserId = userId,
            UserEmail = userEmail,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            Details = details,
            IpAddress = ipAddress,
            Timestamp = DateTime.UtcNow
        });
        await _dbContext.SaveChangesAsync();
    }

    public async Task<PaginatedResult<AuditLog>> GetLogsAsync(AuditLogQuery query)
    {
        // No tracking, since the rows are only read.
        var logs = _dbContext.AuditLogs.AsNoTracking();

        if (!string.IsNullOrEmpty(query.UserId)) logs = logs.Where(l => l.UserId == query.UserId);
        // Lowering both sides makes the email match ignore case.
        if (!string.IsNullOrEmpty(query.UserEmail)) logs = logs.Where(l => l.UserEmail.ToLower() == query.UserEmail.ToLower());
        if (!string.IsNullOrEmpty(query.Action)) logs = logs.Where(l => l.Action == query.Action);
        if (!string.IsNullOrEmpty(query.EntityType)) logs = logs.Where(l => l.EntityType == query.EntityType);
        if (!string.IsNullOrEmpty(query.EntityId)) logs = logs.Where(l => l.EntityId == query.EntityId);
        // Both date bounds are inclusive.
        if (query.FromDate.HasValue) logs = logs.Where(l => l.Timestamp >= query.FromDate.Value);
        if (query.ToDate.HasValue) logs = logs.Where(l => l.Timestamp <= query.ToDate.Value);
        if (!string.IsNullOrEmpty(query.SearchTerm))
        {
            // Compared in lower case: SQLite matches text by case.
            var search = query.SearchTerm.ToLower();
            logs = logs.Where(l => l.UserEmail.ToLower().Contains(search)
                || l.Action.ToLower().Contains(search)
                || (l.EntityId != null && l.EntityId.ToLower().Contains(search))
                || (l.Details != null && l.Details.ToLower().Contains(search)));
        }

        // A page or size below 1 is raised to 1. For example, page 3 with size 20 skips 40 rows
        // and takes 20.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Max(1, query.PageSize);
        // TotalCount is a separate query that counts every row passing the filters, before paging.
        return new PaginatedResult<AuditLog>
        {
            TotalCount = await logs.CountAsync(),
            Items = await logs.OrderByDescending(l => l.Timestamp).ThenByDescending(l => l.Id)
                .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(),
            Page = page,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Both lists come straight from the stored values and are empty when there are no logs.
    /// </summary>
    public async Task<IEnumerable<string>> GetActionTypesAsync() =>
        await _dbContext.AuditLogs.Select(l => l.Action).Distinct().OrderBy(a => a).ToListAsync();

    public async Task<IEnumerable<string>> GetEntityTypesAsync() =>
        await _dbContext.AuditLogs.Select(l => l.EntityType).Distinct().OrderBy(t => t).ToListAsync();
}
