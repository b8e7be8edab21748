/*
 * Contract for multi-stage approval. InitializeWorkflowAsync sets up a request's stages first, and
 * each later decision goes through ProcessApprovalAsync, whose result reports whether the workflow
 * is complete and gives the new status.
 */
using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Multi-stage approval of app requests.
/// </summary>
public interface IApprovalService
{
    Task InitializeWorkflowAsync(AppRequest request);
    Task<ApprovalResult> ProcessApprovalAsync(
        string requestId,
        string approverId,
        string approverEmail,
        string approverName,
        bool approved,
        string? comments = null);
    Task<PendingApprovalInfo?> GetPendingApprovalInfoAsync(string requestId);
    Task<bool> CanUserApproveAsync(string requestId, string userId);
    Task<IEnumerable<AppRequest>> GetRequestsPendingApprovalByUserAsync(string userId);
}
