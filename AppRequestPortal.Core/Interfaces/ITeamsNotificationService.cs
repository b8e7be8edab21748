using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Service for sending Microsoft Teams notifications
/// </summary>
public interface ITeamsNotificationService
{
    /// <summary>
    /// Sends notification when a request requires approval
    /// </summary>
    Task SendApprovalRequiredAsync(AppRequest request, IEnumerable<ApproverInfo> approvers);

    /// <summary>
    /// Sends notification when a request is approved
    /// </summary>
    Task SendRequestApprovedAsync(AppRequest request);

    /// <summary>
    /// Sends notification when a request is rejected
    /// </summary>
    Task SendRequestRejectedAsync(AppRequest request);

    /// <summary>
    /// Sends notification when an app is installed
    /// </summary>
    Task SendAppInstalledAsync(AppRequest request);

    /// <summary>
    /// Sends notification when a package is published to Intune
    /// </summary>
    Task SendAppPublishedAsync(PackagingJob job, string creatorUserId);

    /// <summary>
    /// Sends a test notification to verify Teams notifications are configured correctly
    /// </summary>
    Task<bool> SendTestNotificationAsync(string userId);
}

/// <summary>
/// Who may decide the current stage: one user, or any member of a group when pooled.
/// </summary>
public class ApproverInfo
{
    public string? UserId { get; set; }
    public string? Email { get; set; }
    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    public bool IsPooled { get; set; }
}
