/*
 * Turns app request events, packaging job results and package update lists into HTML emails and
 * sends them through Microsoft Graph from one configured mailbox. Most notification methods first
 * read portal settings and return early when their own switch is off. Each then fills an HTML
 * template, passing free-text values through H, and hands it to SendEmailAsync. SendEmailAsync
 * applies the global switch and the sender check, wraps the body, can embed an actionable card as
 * a JSON-LD script, and posts it with sendMail. It logs and rethrows failures; the multi-recipient
 * loops swallow them per address, and every other public method catches the rest and logs them.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Email notification service using Microsoft Graph API to send emails via Exchange Online.
/// Uses the existing Microsoft Graph client with Mail.Send permission.
///
/// Features:
/// - Reads notification switches and the sender account from portal settings
/// - Skips sending when EmailSendAsUserId is not configured
///
/// Prerequisites:
/// - Exchange Online license for the user account used (service account)
/// - Mailbox provisioned for SendAsUserId
/// - Mail.Send application permission with admin consent
/// </summary>
public class EmailNotificationService : INotificationService
{
    /// <summary>
    /// Graph client used only by SendEmailAsync, which posts each message as the configured sender.
    /// </summary>
    private readonly GraphServiceClient _graphClient;
    /// <summary>
    /// Source of every switch, the sender account and the portal base URL; each method asks it for
    /// settings again rather than keeping a copy in this class.
    /// </summary>
    private readonly IPortalSettingsService _settingsService;
    private readonly ILogger<EmailNotificationService> _logger;

    /// <summary>
    /// Encodes a string value for safe embedding in HTML templates.
    /// </summary>
    private static string H(string? value) =>
        System.Net.WebUtility.HtmlEncode(value ?? "") ?? "";

    /// <summary>
    /// Initializes a new instance of the <see cref="EmailNotificationService"/> class.
    /// </summary>
    /// <param name="graphClient">The Microsoft Graph client used for sending emails.</param>
    /// <param name="settingsService">The portal settings service for configuration lookup.</param>
    /// <param name="logger">The logger instance.</param>
    public EmailNotificationService(
        GraphServiceClient graphClient,
        IPortalSettingsService settingsService,
        ILogger<EmailNotificationService> logger)
    {
        // Dependencies are stored as given; none is checked for null here.
        _graphClient = graphClient;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Returns EmailPortalUrl, or a fixed local address when it is null; an empty string is
    /// returned as is, which turns links such as "/my-requests" into bare paths. Callers append a
    /// path that starts with a slash, so the setting should have no trailing slash.
    /// </summary>
    private async Task<string> GetPortalUrlAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        return settings.EmailPortalUrl ?? "https://localhost:5173";
    }

    /// <inheritdoc/>
    public async Task SendRequestSubmittedNotificationAsync(AppRequest request)
    {
        // The settings read, template building and send all sit inside this try, so any failure
        // ends up only as the log entry in the catch.
        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            // Per-event switch; the global EmailNotificationsEnabled switch is checked later,
            // inside SendEmailAsync.
            if (!settings.EmailNotifyOnSubmitted)
            {
                _logger.LogInformation("Email notify on submitted disabled. Skipping for request {RequestId}", request.Id);
                return;
            }

            // This reads settings again rather than reusing the copy above; both reads go through
            // the same service.
            var portalUrl = await GetPortalUrlAsync();
            // When App is null the subject says "Unknown App", while H(null) in the body leaves
            // the app name blank.
            var subject = $"App Request Submitted: {request.App?.DisplayName ?? "Unknown App"}";

            // Free-text values go through H, so a justification such as "<b>asap</b>" shows as
            // literal text; the date pattern gives the full month name, two-digit day, four-digit
            // year and 24-hour time in the current culture.
            var htmlBody = $@"
<html>
<body>
<h2>Your App Request Has Been Submitted</h2>
<p>Hello {H(request.UserDisplayName)},</p>
<p>Your request for <strong>{H(request.App?.DisplayName)}</strong> has been submitted and is pending approval.</p>
<h3>Request Details:</h3>
<ul>
    <li><strong>App:</strong> {H(request.App?.DisplayName)}</li>
    <li><strong>Publisher:</strong> {H(request.App?.Publisher ?? "N/A")}</li>
    <li><strong>Submitted:</strong> {request.RequestedDate:MMMM dd, yyyy HH:mm}</li>
    <li><strong>Justification:</strong> {H(request.Justification ?? "None provided")}</li>
</ul>
<p>You will be notified when your request has been reviewed.</p>
<p><a href=""{portalUrl}/my-requests"">View Your Requests</a></p>
</body>
</html>";

            // Goes to the requester; if SendEmailAsync throws, it has already logged the error,
            // and the catch below logs it a second time.
            await SendEmailAsync(request.UserEmail, subject, htmlBody);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send request submitted notification for request {RequestId}", request.Id);
        }
    }

    /// <inheritdoc/>
    public async Task SendRequestApprovedNotificationAsync(AppRequest request)
    {
        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            // Same flow as the submitted notification, gated by EmailNotifyOnApproved.
            if (!settings.EmailNotifyOnApproved)
            {
                _logger.LogInformation("Email notify on approved disabled. Skipping for request {RequestId}", request.Id);
                return;
            }

            var portalUrl = await GetPortalUrlAsync();
            var subject = $"App Request Approved: {request.App?.DisplayName ?? "Unknown App"}";

            // The approval date comes from ReviewedDate, not RequestedDate.
            var htmlBody = $@"
<html>
<body>
<h2>Your App Request Has Been Approved!</h2>
<p>Hello {H(request.UserDisplayName)},</p>
<p>Great news! Your request for <strong>{H(request.App?.DisplayName)}</strong> has been approved.</p>
<h3>Request Details:</h3>
<ul>
    <li><strong>App:</strong> {H(request.App?.DisplayName)}</li>
    <li><strong>Publisher:</strong> {H(request.App?.Publisher ?? "N/A")}</li>
    <li><strong>Approved On:</strong> {request.ReviewedDate:MMMM dd, yyyy HH:mm}</li>
</ul>
<p>The app will be installed on your device shortly through Intune.</p>
<p><a href=""{portalUrl}/my-requests"">View Your Requests</a></p>
</body>
</html>";

            await SendEmailAsync(request.UserEmail, subject, htmlBody);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send request approved notification for request {RequestId}", request.Id);
        }
    }

    /// <inheritdoc/>
    public async Task SendRequestRejectedNotificationAsync(AppRequest request)
    {
        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            // Same flow again, gated by EmailNotifyOnRejected.
            if (!settings.EmailNotifyOnRejected)
            {
                _logger.LogInformation("Email notify on rejected disabled. Skipping for request {RequestId}", request.Id);
                return;
            }

            var portalUrl = await GetPortalUrlAsync();
            var subject = $"App Request Rejected: {request.App?.DisplayName ?? "Unknown App"}";

            // The reason falls back from RejectedReason to ReviewComments to a fixed text; ??
            // replaces only null, so a RejectedReason of "" shows an empty reason even when
            // ReviewComments has text.
            var htmlBody = $@"
<html>
<body>
<h2>Your App Request Has Been Rejected</h2>
<p>Hello {H(request.UserDisplayName)},</p>
<p>Unfortunately, your request for <strong>{H(request.App?.DisplayName)}</strong> has been rejected.</p>
<h3>Request Details:</h3>
<ul>
    <li><strong>App:</strong> {H(request.App?.DisplayName)}</li>
    <li><strong>Publisher:</strong> {H(request.App?.Publisher ?? "N/A")}</li>
    <li><strong>Rejected On:</strong> {request.ReviewedDate:MMMM dd, yyyy HH:mm}</li>
    <li><strong>Reason:</strong> {H(request.RejectedReason ?? request.ReviewComments ?? "No reason provided")}</li>
</ul>
<p>If you have questions about this decision, please contact your manager or IT department.</p>
<p><a href=""{portalUrl}/my-requests"">View Your Requests</a></p>
</body>
</html>";

            await SendEmailAsync(request.UserEmail, subject, htmlBody);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send request rejected notification for request {RequestId}", request.Id);
        }
    }

    /// <inheritdoc/>
    public async Task SendApprovalRequiredNotificationAsync(AppRequest request, IEnumerable<string> approverEmails)
    {
        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            // This one switch gates all approver emails; when it is off, no card is built and no
            // approver is contacted.
            if (!settings.EmailNotifyOnApprovalRequired)
            {
                _logger.LogInformation("Email notify on approval required disabled. Skipping for request {RequestId}", request.Id);
                return;
            }

            // Uses the settings already loaded, with the same fallback as GetPortalUrlAsync, so no
            // second settings read happens here.
            var portalUrl = settings.EmailPortalUrl ?? "https://localhost:5173";
            var subject = $"Approval Required: App Request for {request.App?.DisplayName ?? "Unknown App"}";

            // Build the basic HTML email body
            var htmlBody = $@"
<h2>App Request Awaiting Your Approval</h2>
<p>A new app request requires your approval.</p>
<h3>Request Details:</h3>
<ul>
    <li><strong>Requestor:</strong> {H(request.UserDisplayName)} ({H(request.UserEmail)})</li>
    <li><strong>App:</strong> {H(request.App?.DisplayName)}</li>
    <li><strong>Publisher:</strong> {H(request.App?.Publisher ?? "N/A")}</li>
    <li><strong>Submitted:</strong> {request.RequestedDate:MMMM dd, yyyy HH:mm}</li>
    <li><strong>Justification:</strong> {H(request.Justification ?? "None provided")}</li>
</ul>
<p><a href=""{portalUrl}/admin?tab=requests"" style=""background-color: #0078d4; color: white; padding: 10px 20px; text-decoration: none; border-radius: 4px; display: inline-block;"">Review Request</a></p>";

            // Build actionable card if enabled
            string? actionableCardJson = null;
            // A card is built only when all three conditions hold: the feature is on, an API base
            // URL is set and the request carries an ActionToken. If any is missing,
            // actionableCardJson stays null and approvers get the plain HTML only.
            if (settings.ActionableEmailsEnabled &&
                !string.IsNullOrEmpty(settings.ActionableEmailApiBaseUrl) &&
                !string.IsNullOrEmpty(request.ActionToken))
            {
                // The card JSON is built once, and the same string goes to every approver in the
                // loop below.
                actionableCardJson = MessageCardBuilder.BuildApprovalRequiredCard(
                    request,
                    request.ActionToken,
                    settings.ActionableEmailApiBaseUrl,
                    portalUrl,
                    settings.ActionableEmailOriginatorId);
            }

            // Send to each approver
            foreach (var approverEmail in approverEmails)
            {
                // Sends run one at a time in recipient order. A failure, which SendEmailAsync has
                // logged, doesn't keep the later approvers from theirs.
                try { await SendEmailAsync(approverEmail, subject, htmlBody, actionableCardJson); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Reached for failures outside the per-approver sends, such as the settings read or
            // building the card.
            _logger.LogError(ex, "Failed to send approval required notification for request {RequestId}", request.Id);
        }
    }

    /// <inheritdoc/>
    public async Task SendApprovalReminderNotificationAsync(AppRequest request, IEnumerable<string> approverEmails, int reminderNumber)
    {
        // No per-event switch is read here; only the global switch and the sender check in
        // SendEmailAsync can stop reminder emails.
        try
        {
            var portalUrl = await GetPortalUrlAsync();
            // Whole days between RequestedDate and the current UTC time, truncated by the cast:
            // 2.9 days gives 2, and anything under one day gives 0.
            var daysPending = (int)(DateTime.UtcNow - request.RequestedDate).TotalDays;

            // Subject prefix by reminder number: 1 or below gets none, 2 gets "Reminder: ", and 3
            // or more gets "URGENT: ".
            var urgencyPrefix = reminderNumber >= 3 ? "URGENT: " :
                               reminderNumber >= 2 ? "Reminder: " : "";

            var subject = $"{urgencyPrefix}Pending Approval - App Request for {request.App?.DisplayName ?? "Unknown App"}";

            // Only 1 and 2 have their own wording. Every other value, including 0 and negatives,
            // takes the urgent text, so reminder 0 gets the urgent body with no subject prefix.
            var urgencyMessage = reminderNumber switch
            {
                1 => "This is a friendly reminder that the following app request is still awaiting your approval.",
                2 => "This is the second reminder. The following app request has been waiting for your approval.",
                _ => "This is an urgent reminder. The following app request requires your immediate attention."
            };

            // The plural suffix is added for any count other than 1, so a request pending under a
            // day reads "Pending 0 Days".
            var htmlBody = $@"
<html>
<body>
<h2>App Request Reminder - Pending {daysPending} Day{(daysPending != 1 ? "s" : "")}</h2>
<p>{urgencyMessage}</p>
<h3>Request Details:</h3>
<ul>
    <li><strong>Requestor:</strong> {H(request.UserDisplayName)} ({H(request.UserEmail)})</li>
    <li><strong>App:</strong> {H(request.App?.DisplayName)}</li>
    <li><strong>Publisher:</strong> {H(request.App?.Publisher ?? "N/A")}</li>
    <li><strong>Submitted:</strong> {request.RequestedDate:MMMM dd, yyyy HH:mm}</li>
    <li><strong>Days Pending:</strong> {daysPending} day{(daysPending != 1 ? "s" : "")}</li>
    <li><strong>Justification:</strong> {H(request.Justification ?? "None provided")}</li>
</ul>
<p style=""margin-top: 20px;""><a href=""{portalUrl}/admin?tab=requests"" style=""background-color: #0078d4; color: white; padding: 10px 20px; text-decoration: none; border-radius: 4px;"">Review Request Now</a></p>
</body>
</html>";

            // Each approver gets a separate send with the same subject and body; reminders never
            // carry an actionable card.
            foreach (var approverEmail in approverEmails)
            {
                try { await SendEmailAsync(approverEmail, subject, htmlBody); } catch { } // logged there
            }

            // The count is the number of addresses passed in, not the number of successful sends.
            // This line is logged even when every send failed or was skipped.
            _logger.LogInformation(
                "Sent reminder #{ReminderNumber} for request {RequestId} to {ApproverCount} approvers",
                reminderNumber, request.Id, approverEmails.Count());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send approval reminder notification for request {RequestId}", request.Id);
        }
    }

    /// <inheritdoc/>
    public async Task SendRequestEscalationNotificationAsync(AppRequest request, IEnumerable<string> recipientEmails, int escalationNumber)
    {
        try
        {
            // Escalations, like reminders, have no per-event switch of their own.
            var portalUrl = await GetPortalUrlAsync();
            // Computed as in the reminder, so a request pending 6.5 days is reported as 6 days.
            var daysPending = (int)(DateTime.UtcNow - request.RequestedDate).TotalDays;

            var subject = $"ESCALATION: Stale App Request - {request.App?.DisplayName ?? "Unknown App"}";

            // The review link adds requestId to the admin URL, so it points at this particular
            // request.
            var htmlBody = $@"
<html>
<body style=""font-family: 'Segoe UI', sans-serif;"">
<h2 style=""color: #d13438;"">⚠️ ESCALATED: Stale App Request</h2>
<p>This app request has been pending for <strong>{daysPending} days</strong> without approval.</p>

<h3>Request Details:</h3>
<ul>
  <li><strong>Requestor:</strong> {H(request.UserDisplayName)} ({H(request.UserEmail)})</li>
  <li><strong>App:</strong> {H(request.App?.DisplayName)}</li>
  <li><strong>Publisher:</strong> {H(request.App?.Publisher ?? "N/A")}</li>
  <li><strong>Submitted:</strong> {request.RequestedDate:MMMM dd, yyyy HH:mm}</li>
  <li><strong>Days Pending:</strong> {daysPending} days</li>
  <li><strong>Justification:</strong> {H(request.Justification ?? "None provided")}</li>
  <li><strong>Escalation Number:</strong> {escalationNumber}</li>
</ul>

<p style=""color: #d13438; font-weight: bold;"">
  This is escalation #{escalationNumber}. Please review this request or contact the assigned approvers.
</p>

<p style=""margin-top: 20px;"">
  <a href=""{portalUrl}/admin?tab=requests&requestId={request.Id}""
     style=""background-color: #d13438; color: white; padding: 10px 20px;
            text-decoration: none; border-radius: 4px; display: inline-block;"">
    Review Request Now
  </a>
</p>
</body>
</html>";

            // One failed send is caught here and does not stop the remaining recipients.
            foreach (var email in recipientEmails)
            {
                try { await SendEmailAsync(email, subject, htmlBody); } catch { } // logged there
            }

            // Reports how many addresses were given, whether or not each send succeeded.
            _logger.LogInformation(
                "Sent escalation #{EscalationNumber} for request {RequestId} to {RecipientCount} recipients",
                escalationNumber, request.Id, recipientEmails.Count());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send escalation notification for request {RequestId}", request.Id);
        }
    }

    /// <inheritdoc/>
    public async Task SendWingetUpdateNotificationAsync(IEnumerable<AppUpdateInfo> updates, IEnumerable<string> adminEmails)
    {
        try
        {
            // Settings are read for the URL before the empty-input check, so this read happens
            // even when nothing will be sent.
            var portalUrl = await GetPortalUrlAsync();
            // Materialised once, so the Count and [0] uses below all work on the same fixed list.
            var updatesList = updates.ToList();
            // When either list is empty, the method returns without sending or logging anything.
            if (!updatesList.Any() || !adminEmails.Any())
                return;

            // A single update names the app in the subject; three updates give "Winget Updates
            // Available: 3 Apps".
            var subject = updatesList.Count == 1
                ? $"Winget Update Available: {updatesList[0].DisplayName}"
                : $"Winget Updates Available: {updatesList.Count} Apps";

            // Builds one table row per update, with every cell passed through H and no separator
            // between rows; the latest version cell is bold and green.
            var tableRows = string.Join("", updatesList.Select(u =>
                $@"
                <tr>
                    <td style=""padding: 8px; border-bottom: 1px solid #e0e0e0;"">{H(u.DisplayName)}</td>
                    <td style=""padding: 8px; border-bottom: 1px solid #e0e0e0;"">{H(u.WingetPackageId)}</td>
                    <td style=""padding: 8px; border-bottom: 1px solid #e0e0e0;"">{H(u.CurrentVersion)}</td>
                    <td style=""padding: 8px; border-bottom: 1px solid #e0e0e0; font-weight: bold; color: #107c10;"">{H(u.LatestVersion)}</td>
                </tr>"
            ));

            // The footer timestamp is the time the email is built, not the time each update was
            // found.
            var htmlBody = $@"
<html>
<body style=""font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;"">
<h2>Winget Package Updates Available</h2>
<p>The following apps have updates available from Winget. You may want to review and update them in Intune.</p>

<table style=""width: 100%; border-collapse: collapse; margin: 20px 0;"">
    <thead>
        <tr style=""background-color: #f5f5f5;"">
            <th style=""padding: 10px; text-align: left; border-bottom: 2px solid #0078d4;"">App Name</th>
            <th style=""padding: 10px; text-align: left; border-bottom: 2px solid #0078d4;"">Package ID</th>
            <th style=""padding: 10px; text-align: left; border-bottom: 2px solid #0078d4;"">Current Version</th>
            <th style=""padding: 10px; text-align: left; border-bottom: 2px solid #0078d4;"">Latest Version</th>
        </tr>
    </thead>
    <tbody>
        {tableRows}
    </tbody>
</table>

<p style=""margin-top: 20px;"">
    <a href=""{portalUrl}/admin"" style=""background-color: #0078d4; color: white; padding: 10px 20px; text-decoration: none; border-radius: 4px; display: inline-block;"">
        Review Updates in Admin Dashboard
    </a>
</p>

<p style=""color: #666; font-size: 12px; margin-top: 30px;"">
    This notification was sent because automatic Winget update checking is enabled in your App Request Portal settings.
    Detected at: {DateTime.UtcNow:MMMM dd, yyyy HH:mm} UTC
</p>
</body>
</html>";

            // Each admin gets a separate send; a failure for one does not stop the rest.
            foreach (var adminEmail in adminEmails)
            {
                try { await SendEmailAsync(adminEmail, subject, htmlBody); } catch { } // logged there
            }

            // As with reminders, the admin count is the number of addresses, not of delivered
            // emails.
            _logger.LogInformation("Sent Winget update notification for {Count} apps to {AdminCount} admins",
                updatesList.Count, adminEmails.Count());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send Winget update notification");
        }
    }

    /// <inheritdoc/>
    public async Task SendAppPublishedNotificationAsync(PackagingJob job, string requestorEmail)
    {
        try
        {
            var settings = await _settingsService.GetSettingsAsync();

            // Gated by EmailNotifyOnAppPublished; the recipient is the requestorEmail argument,
            // not a value read from the job.
            if (!settings.EmailNotifyOnAppPublished)
            {
                _logger.LogInformation("App published email notification disabled. Skipping for job {JobId}", job.JobId);
                return;
            }

            // Same fallback as GetPortalUrlAsync, taken from the settings already loaded.
            var portalUrl = settings.EmailPortalUrl ?? "https://localhost:5173";

            var subject = $"App Published to Intune: {job.PackageName}";

            // CompletedAt is labelled UTC in the text. WingetPackageId has no "N/A" fallback, so a
            // null value shows as blank.
            var htmlBody = $@"
<html>
<body style=""font-family: 'Segoe UI', sans-serif;"">
<h2>App Successfully Published to Intune</h2>
<p>The following application has been packaged and published to Microsoft Intune.</p>
<h3>App Details:</h3>
<ul>
    <li><strong>App:</strong> {H(job.PackageName)}</li>
    <li><strong>Version:</strong> {H(job.PackageVersion ?? "N/A")}</li>
    <li><strong>Publisher:</strong> {H(job.Publisher ?? "N/A")}</li>
    <li><strong>Winget Package:</strong> {H(job.WingetPackageId)}</li>
    <li><strong>Intune App ID:</strong> {H(job.IntuneAppId ?? "N/A")}</li>
    <li><strong>Published:</strong> {job.CompletedAt:MMMM dd, yyyy HH:mm} UTC</li>
</ul>
<p>The app is now available for assignment in Intune.</p>
<p style=""margin-top: 20px;"">
    <a href=""{portalUrl}/admin"" style=""background-color: #107c10; color: white; padding: 10px 20px; text-decoration: none; border-radius: 4px; display: inline-block;"">
        View in Admin Dashboard
    </a>
</p>
</body>
</html>";

            await SendEmailAsync(requestorEmail, subject, htmlBody);
            // Logged whenever SendEmailAsync returns. It also returns without sending when the
            // global switch is off or no sender is set, so this entry alone does not show that an
            // email went out.
            _logger.LogInformation("Sent app published email notification for job {JobId} to {Email}", job.JobId, requestorEmail);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send app published notification for job {JobId}", job.JobId);
        }
    }

    /// <inheritdoc/>
    public async Task SendAppInstalledNotificationAsync(AppRequest request)
    {
        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            // Gated by EmailNotifyOnInstalled.
            if (!settings.EmailNotifyOnInstalled)
            {
                _logger.LogInformation("Email notify on installed disabled. Skipping for request {RequestId}", request.Id);
                return;
            }

            // Same fallback as GetPortalUrlAsync, taken from the settings already loaded.
            var portalUrl = settings.EmailPortalUrl ?? "https://localhost:5173";

            // Determine target recipient - use OnBehalfOf if set
            var targetEmail = request.RequestedOnBehalfOfEmail ?? request.UserEmail;
            // Each field falls back separately and only on null. If only the on-behalf email is
            // set, the email goes to that person but greets the requester by name.
            var targetName = request.RequestedOnBehalfOfDisplayName ?? request.UserDisplayName;

            var subject = $"App Installed: {request.App?.DisplayName ?? "Unknown App"}";

            // The installed time shown is the current UTC time at sending, not a stored
            // installation time.
            var htmlBody = $@"
<html>
<body style=""font-family: 'Segoe UI', sans-serif;"">
<h2>Your App Has Been Installed!</h2>
<p>Hello {H(targetName)},</p>
<p>Great news! <strong>{H(request.App?.DisplayName)}</strong> has been successfully installed and is ready to use.</p>
<h3>Details:</h3>
<ul>
    <li><strong>App:</strong> {H(request.App?.DisplayName)}</li>
    <li><strong>Publisher:</strong> {H(request.App?.Publisher ?? "N/A")}</li>
    <li><strong>Installed:</strong> {DateTime.UtcNow:MMMM dd, yyyy HH:mm} UTC</li>
</ul>
<p>You can start using the application now. If you need help, check the app's documentation or contact your IT department.</p>
<p><a href=""{portalUrl}/my-requests"" style=""background-color: #107c10; color: white; padding: 10px 20px; text-decoration: none; border-radius: 4px; display: inline-block;"">View Your Requests</a></p>
</body>
</html>";

            await SendEmailAsync(targetEmail, subject, htmlBody);
            _logger.LogInformation("Sent app installed email notification for request {RequestId} to {Email}",
                request.Id, targetEmail);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send app installed notification for request {RequestId}", request.Id);
        }
    }

    /// <inheritdoc/>
    public async Task SendEmailAsync(string toEmail, string subject, string htmlBody, string? actionableCardJson = null)
    {
        // Unlike the notification methods, this method rethrows, so code that calls it directly
        // must handle failures itself.
        try
        {
            // Get portal settings
            var settings = await _settingsService.GetSettingsAsync();

            // The global switch is checked before the sender, so a disabled portal logs at
            // information level and never warns about a missing sender.
            if (!settings.EmailNotificationsEnabled)
            {
                _logger.LogInformation("Email notifications disabled. Skipping email to {Email}: {Subject}", toEmail, subject);
                return;
            }

            // Get the user ID to send email from
            var senderUserId = settings.EmailSendAsUserId;
            // Both null and empty skip sending with a warning. This is a plain return, not an
            // exception, so callers carry on as if the email had been sent.
            if (string.IsNullOrEmpty(senderUserId))
            {
                _logger.LogWarning("EmailSendAsUserId not configured in portal settings. Email not sent to {Email}", toEmail);
                return;
            }

            // Build the message content - include JSON-LD script tag if actionable card is provided
            string messageContent;
            // With a card, the JSON goes into a JSON-LD script in the head and htmlBody becomes
            // the body; without one, only html and body tags are added.
            if (!string.IsNullOrEmpty(actionableCardJson))
            {
                // Embed both JSON-LD script and standard HTML body for compatibility
                // Exchange parses the script tag for actionable cards
                // The HTML body provides fallback for email clients that don't support actionable cards
                messageContent = $@"<html>
<head>
<meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
<script type=""application/ld+json"">{actionableCardJson}</script>
</head>
<body>
{htmlBody}
</body>
</html>";
            }
            else
            {
                messageContent = "<html><body>" + htmlBody + "</body></html>";
            }

            // Each message has a single recipient, so multi-recipient notifications call this once
            // per address and every recipient gets a separate email.
            var message = new Message
            {
                Subject = subject,
                Body = new ItemBody
                {
                    ContentType = BodyType.Html,
                    Content = messageContent
                },
                ToRecipients = new List<Recipient>
                {
                    new Recipient
                    {
                        EmailAddress = new EmailAddress
                        {
                            Address = toEmail
                        }
                    }
                }
            };

            // SaveToSentItems keeps a copy in the sender mailbox's Sent Items folder.
            var sendMailBody = new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody
            {
                Message = message,
                SaveToSentItems = true
            };

            // Posts to the sendMail action of the user identified by senderUserId; an error from
            // Graph raises an exception that reaches the catch below.
            await _graphClient.Users[senderUserId].SendMail.PostAsync(sendMailBody);

            _logger.LogInformation("Email sent successfully to {Email}: {Subject} (HasActionableCard: {HasCard})",
                toEmail, subject, !string.IsNullOrEmpty(actionableCardJson));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email to {Email}: {Subject}", toEmail, subject);
            // Rethrowing hands the failure to the calling notification method. Callers that loop
            // over recipients catch it per recipient, so the remaining recipients still get theirs.
            throw;
        }
    }
}
