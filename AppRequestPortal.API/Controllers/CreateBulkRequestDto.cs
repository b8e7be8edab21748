using System.Collections.Generic;

namespace AppRequestPortal.API.Controllers
{
    /// <summary>
    /// Bulk request DTO for multiple apps
    /// </summary>
    public record CreateBulkRequestDto(
        List<string> AppIds,
        string? Justification = null,
        string? OnBehalfOfUserId = null,
        string? OnBehalfOfEmail = null,
        string? OnBehalfOfDisplayName = null);

    /// <summary>
    /// Bulk request result
    /// </summary>
    public record BulkRequestResult(
        List<BulkRequestAppResult> Succeeded,
        List<BulkRequestAppResult> AlreadyHasAccess,
        List<BulkRequestAppResult> PendingRequest,
        List<BulkRequestAppResult> Failed,
        string? Message = null);

    /// <summary>
    /// Individual app result in bulk request
    /// </summary>
    public record BulkRequestAppResult(
        string AppId,
        string AppName,
        string? RequestId = null);
}
