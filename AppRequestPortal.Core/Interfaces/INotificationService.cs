namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Email notifications for the request lifecycle; approval, reminder and escalation messages go to
/// the addresses passed in.
/// </summary>
public interface INotificationService
{
    Task SendRequestSubmittedNotificationAsync(Models.AppRequest request);
    Task SendRequestApprovedNotificationAsync(Models.AppRequest request);
    Task SendRequestRejectedNotificationAsync(Models.AppRequest request);
    Task SendApprovalRequiredNotificationAsync(Models.AppRequest request, IEnumerable<string> approverEmails);
    /// <summary>
    /// The reminder number counts reminders already sent for this request, so wording can escalate
    /// with each one.
    /// </summary>
    Task SendApprovalReminderNotificationAsync(Models.AppRequest request, IEnumerable<string> approverEmails, int reminderNumber);
    /// <summary>
    /// The escalation number works the same way, and recipients may differ from the original
    /// approvers.
    /// </summary>
    Task SendRequestEscalationNotificationAsync(Models.AppRequest request, IEnumerable<string> recipientEmails, int escalationNumber);

    /// <summary>
    /// Sends a custom email with subject and HTML body.
    /// </summary>
    Task SendEmailAsync(
        string toEmail,
        string subject,
        string htmlBody,
        string? actionableCardJson = null);

    /// <summary>
    /// Notifies admins that updates are available for apps
    /// </summary>
    Task SendWingetUpdateNotificationAsync(IEnumerable<AppUpdateInfo> updates, IEnumerable<string> adminEmails);

    /// <summary>
    /// Notifies the package requestor that their app has been published to Intune
    /// </summary>
    Task SendAppPublishedNotificationAsync(Models.PackagingJob job, string requestorEmail);

    /// <summary>
    /// Notifies the requestor that the requested app has been installed.
    /// </summary>
    Task SendAppInstalledNotificationAsync(Models.AppRequest request);
}
