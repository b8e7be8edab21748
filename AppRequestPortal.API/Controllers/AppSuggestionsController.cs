/*
 * Accepts an authenticated user's request for a new app and emails it to the members of the
 * configured admin group. The action reads the caller's id, email and display name from claims and
 * checks the app name. It then loads portal settings to find the admin group and asks the
 * directory service for that group's members. It builds one HTML message, sends it to each member
 * that has an email address and counts the sends that succeed. An audit entry is written only when
 * at least one send succeeded, and any unexpected exception ends in a generic 500 response.
 */
using AppRequestPortal.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Security.Claims;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Controller for app suggestion requests.
/// Allows users without app entitlements to request new apps from administrators.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AppSuggestionsController : ControllerBase
{
    /// <summary>
    /// These injected services are kept for the controller's lifetime and are read only inside
    /// SubmitSuggestion.
    /// </summary>
    private readonly INotificationService _notificationService;
    private readonly IPortalSettingsService _settingsService;
    private readonly IAzureADService _azureADService;
    private readonly IAuditService _auditService;
    private readonly ILogger<AppSuggestionsController> _logger;

    public AppSuggestionsController(
        INotificationService notificationService,
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        IAuditService auditService,
        ILogger<AppSuggestionsController> logger)
    {
        _notificationService = notificationService;
        _settingsService = settingsService;
        _azureADService = azureADService;
        _auditService = auditService;
        _logger = logger;
    }

    /// <summary>
    /// Tries the short "oid" claim first, then the long-form object identifier claim, then the
    /// standard name identifier; the first non-null value wins, and null means none was present.
    /// </summary>
    private string? GetUserId()
    {
        return User.FindFirstValue("oid") 
            ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier")
            ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
    }

    /// <summary>
    /// The sign-in name in preferred_username is preferred over the email claims, so the value
    /// treated as the user's email may be that name; null here makes the action return 401.
    /// </summary>
    private string? GetUserEmail()
    {
        return User.FindFirstValue("preferred_username") 
            ?? User.FindFirstValue(ClaimTypes.Email)
            ?? User.FindFirstValue("email");
    }

    /// <summary>
    /// A null display name is allowed, because the message body falls back to the email.
    /// </summary>
    private string? GetUserName()
    {
        return User.FindFirstValue("name") 
            ?? User.FindFirstValue(ClaimTypes.Name);
    }

    private string GetClientIpAddress()
    {
        // Returns "unknown" when the connection has no remote address, so the audit entry always
        // gets a non-null string.
        return HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Submit an app suggestion to administrators.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SubmitSuggestion([FromBody] AppSuggestionDto suggestion)
    {
        try
        {
            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userName = GetUserName();
            
            // Both values are required because the id and email go into the audit record and the
            // email also appears in the message body; a missing name does not block the request.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(userEmail))
            {
                return Unauthorized(new { error = "Unable to identify user" });
            }

            // Whitespace-only names are rejected here; every other DTO field is optional.
            if (string.IsNullOrWhiteSpace(suggestion.AppName))
            {
                return BadRequest(new { error = "App name is required" });
            }

            // Get portal settings for admin group
            var settings = await _settingsService.GetSettingsAsync();
            // This configuration problem is checked before any directory call and is reported as a
            // 400 rather than a 500.
            if (string.IsNullOrEmpty(settings.AdminGroupId))
            {
                return BadRequest(new { error = "No admin group configured. Please contact your IT administrator." });
            }

            // Get admin group members
            var admins = await _azureADService.GetGroupMembersAsync(settings.AdminGroupId);
            // An empty group ends the request before any email is built, and the group id is
            // logged so the misconfiguration can be traced.
            if (!admins.Any())
            {
                _logger.LogWarning("No members found in admin group {GroupId}", settings.AdminGroupId);
                return BadRequest(new { error = "Unable to send notification. Please contact your IT administrator directly." });
            }

            // Build email content
            var subject = $"New App Request: {suggestion.AppName}";
            // Every user-supplied value is HTML-encoded before it is inserted. The Publisher,
            // Description and DownloadUrl rows are emitted only when the value is non-empty, so a
            // suggestion with only AppName yields a two-row table.
            var body = $@"
<h2>New App Suggestion</h2>
<p>A user has requested that a new app be added to the App Request Portal.</p>

<table style=""border-collapse: collapse; margin: 20px 0;"">
    <tr>
        <td style=""padding: 8px; font-weight: bold;"">Requested By:</td>
        <td style=""padding: 8px;"">{WebUtility.HtmlEncode(userName ?? userEmail)} ({WebUtility.HtmlEncode(userEmail)})</td>
    </tr>
    <tr>
        <td style=""padding: 8px; font-weight: bold;"">App Name:</td>
        <td style=""padding: 8px;"">{WebUtility.HtmlEncode(suggestion.AppName)}</td>
    </tr>
    {(string.IsNullOrEmpty(suggestion.Publisher) ? "" : $@"<tr>
        <td style=""padding: 8px; font-weight: bold;"">Publisher:</td>
        <td style=""padding: 8px;"">{WebUtility.HtmlEncode(suggestion.Publisher)}</td>
    </tr>")}
    {(string.IsNullOrEmpty(suggestion.Description) ? "" : $@"<tr>
        <td style=""padding: 8px; font-weight: bold;"">Description/Justification:</td>
        <td style=""padding: 8px;"">{WebUtility.HtmlEncode(suggestion.Description)}</td>
    </tr>")}
    {(string.IsNullOrEmpty(suggestion.DownloadUrl) ? "" : $@"<tr>
        <td style=""padding: 8px; font-weight: bold;"">Download URL:</td>
        <td style=""padding: 8px;""><a href=""{WebUtility.HtmlEncode(suggestion.DownloadUrl)}"">{WebUtility.HtmlEncode(suggestion.DownloadUrl)}</a></td>
    </tr>")}
</table>

<p>To add this app, you can:</p>
<ul>
    <li>Search for it in the App Catalog in the Admin Dashboard</li>
    <li>Manually upload it to Intune and sync</li>
</ul>
";

            // Send email to all admins
            int sentCount = 0;
            foreach (var admin in admins)
            {
                // Members without an email address are skipped silently and are not counted as
                // failures.
                if (!string.IsNullOrEmpty(admin.Email))
                {
                    // Each recipient has its own try, so one failed send is logged and the loop
                    // goes on to the remaining admins.
                    try
                    {
                        await _notificationService.SendEmailAsync(admin.Email, subject, body);
                        sentCount++;
                    }
                    catch (Exception emailEx)
                    {
                        _logger.LogWarning(emailEx, "Failed to send app suggestion email to {Email}", admin.Email);
                    }
                }
            }

            // Success needs only one delivered message: with three admins where two sends throw,
            // sentCount is 1 and the request still succeeds.
            if (sentCount == 0)
            {
                return StatusCode(500, new { error = "Failed to send notification to administrators" });
            }

            // Log the suggestion
            await _auditService.LogAsync(
                userId, 
                userEmail, 
                "App.Suggested", 
                "AppSuggestion", 
                suggestion.AppName,
                $"Publisher: {suggestion.Publisher ?? "N/A"}",
                GetClientIpAddress());

            _logger.LogInformation("App suggestion submitted by {UserEmail}: {AppName}", userEmail, suggestion.AppName);

            // The reported number counts successful sends, not the size of the admin group.
            return Ok(new { message = $"Your request has been submitted and sent to {sentCount} administrator(s)." });
        }
        catch (Exception ex)
        {
            // Failures from the settings, directory or audit calls end up here, and the caller
            // sees only a generic message.
            _logger.LogError(ex, "Error submitting app suggestion");
            return StatusCode(500, new { error = "Error submitting request" });
        }
    }
}

/// <summary>
/// DTO for app suggestions from users.
/// </summary>
public class AppSuggestionDto
{
    /// <summary>
    /// Defaults to empty, so a body without AppName fails the whitespace check with a 400 instead
    /// of carrying a null.
    /// </summary>
    public string AppName { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// This value is used as both the link target and the link text in the email.
    /// </summary>
    public string? DownloadUrl { get; set; }
}
