using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Records who did what, and reads the records back.
/// </summary>
public interface IAuditService
{
    Task LogAsync(string userId, string userEmail, string action, string entityType, string? entityId, string? details = null, string? ipAddress = null);
    Task<PaginatedResult<AuditLog>> GetLogsAsync(AuditLogQuery query);
    Task<IEnumerable<string>> GetActionTypesAsync();
    Task<IEnumerable<string>> GetEntityTypesAsync();
}

/// <summary>
/// Filters and paging of the audit log; a filter left null is not applied.
/// </summary>
public class AuditLogQuery
{
    public string? UserId { get; set; }
    public string? UserEmail { get; set; }
    public string? Action { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? SearchTerm { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
