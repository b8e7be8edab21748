/*
 * Stands in for Teams delivery by writing one warning log per notification and sending nothing.
 * The five notify methods finish synchronously with a completed task, so awaiting callers continue
 * at once. The test method instead reports false, so a caller can tell that no message went out.
 * The logger is the only state.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// No-op notification service used when Microsoft Teams bot is not configured.
/// </summary>
public class NoOpTeamsNotificationService : ITeamsNotificationService
{
    private readonly ILogger<NoOpTeamsNotificationService> _logger;

    public NoOpTeamsNotificationService(ILogger<NoOpTeamsNotificationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The approvers list is never read, so it is neither enumerated nor checked for null; only
    /// request.Id reaches the log.
    /// </summary>
    public Task SendApprovalRequiredAsync(AppRequest request, IEnumerable<ApproverInfo> approvers)
    {
        _logger.LogWarning(
            "Teams notifications disabled (bot not configured). Skipping approval notification for request {RequestId}",
            request.Id);
        return Task.CompletedTask;
    }

    public Task SendRequestApprovedAsync(AppRequest request)
    {
        _logger.LogWarning(
            "Teams notifications disabled (bot not configured). Skipping approved notification for request {RequestId}",
            request.Id);
        return Task.CompletedTask;
    }

    public Task SendRequestRejectedAsync(AppRequest request)
    {
        _logger.LogWarning(
            "Teams notifications disabled (bot not configured). Skipping rejected notification for request {RequestId}",
            request.Id);
        return Task.CompletedTask;
    }

    public Task SendAppInstalledAsync(AppRequest request)
    {
        _logger.LogWarning(
            "Teams notifications disabled (bot not configured). Skipping installed notification for request {RequestId}",
            request.Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The job's Id is logged and creatorUserId is ignored, so the log shows no recipient.
    /// </summary>
    public Task SendAppPublishedAsync(PackagingJob job, string creatorUserId)
    {
        _logger.LogWarning(
            "Teams notifications disabled (bot not configured). Skipping published notification for job {JobId}",
            job.Id);
        return Task.CompletedTask;
    }

    public Task<bool> SendTestNotificationAsync(string userId)
    {
        _logger.LogWarning(
            "Teams notifications disabled (bot not configured). Cannot send test notification.");
        // False, rather than an exception, reports that nothing was delivered.
        return Task.FromResult(false);
    }
}
