/*
 * Serves the portal's admin settings API. It reads and saves the single portal settings record,
 * searches and creates directory groups and users, sends a Teams test message, and maintains
 * per-category colors and icons. Nearly every action first calls IsAdminAsync, which finds the
 * admin group in the stored settings or configuration and asks the directory service about
 * membership; the action returns 403 when that check fails. Portal settings pass through the
 * settings service, while category rows are read and written through the database context
 * directly. A stored GitHub token is replaced by a fixed mask in every settings response, and
 * UpdateSettings turns that mask back into the stored value before saving.
 */
using AppRequestPortal.API.DTOs;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Authorization at class level means every action needs an authenticated caller unless it carries
/// AllowAnonymous, as the display and category-list reads do. Admin rights are a separate runtime
/// check inside each action, not an attribute.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class SettingsController : ControllerBase
{
    /// <summary>
    /// Source and sink of the portal settings record. IsAdminAsync, GetDisplaySettings, GetSettings
    /// and UpdateSettings all read through it.
    /// </summary>
    private readonly IPortalSettingsService _settingsService;
    /// <summary>
    /// Directory lookups: admin group membership, group and user search, user details and group
    /// creation.
    /// </summary>
    private readonly IAzureADService _azureADService;
    /// <summary>
    /// Used only by TestTeamsBot to send a message to the calling user.
    /// </summary>
    private readonly ITeamsNotificationService _teamsNotificationService;
    /// <summary>
    /// Read only by IsAdminAsync, as the fallback source of the admin group id.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<SettingsController> _logger;
    /// <summary>
    /// Used only by the category settings actions, which query and save the CategorySettings set
    /// without going through a service.
    /// </summary>
    private readonly AppDbContext _dbContext;

    /// <summary>
    /// Stands in the responses for a stored GitHub token, which never leaves the server; sent back
    /// unchanged, it keeps the stored token.
    /// </summary>
    private const string StoredTokenMask = "********";

    /// <summary>
    /// Dependencies come by injection and are stored unchanged; nothing is called here.
    /// </summary>
    public SettingsController(
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        ITeamsNotificationService teamsNotificationService,
        IConfiguration configuration,
        ILogger<SettingsController> logger,
        AppDbContext dbContext)
    {
        _settingsService = settingsService;
        _azureADService = azureADService;
        _teamsNotificationService = teamsNotificationService;
        _configuration = configuration;
        _logger = logger;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Tries the object id claim in short form, then its full URI form, which appears when inbound
    /// claims are mapped, then the generic name identifier. Returns null when none is present, and
    /// callers treat null or empty as an unknown identity.
    /// </summary>
    private string? GetUserId() => 
        User.FindFirstValue("oid") ?? 
        User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ??
        User.FindFirstValue(ClaimTypes.NameIdentifier);
    
    /// <summary>
    /// Picks the first present of preferred_username, email and UPN, for logging and for the audit
    /// name. It may be null, so UpdateSettings substitutes "Unknown".
    /// </summary>
    private string? GetUserEmail() => 
        User.FindFirstValue("preferred_username") ?? 
        User.FindFirstValue(ClaimTypes.Email) ?? 
        User.FindFirstValue(ClaimTypes.Upn);

    /// <summary>
    /// Decides admin rights in three steps: the stored AdminGroupId, else the
    /// AppSettings:AdminGroupId configuration value, else no group at all, in which case every
    /// authenticated caller counts as admin. With a group set, a caller without an object id is
    /// refused, and any other caller is checked by group membership. Exceptions from the settings
    /// read or the membership call are not caught here; they propagate to the action.
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        // Reads the settings on every check, so a newly saved AdminGroupId takes effect on the
        // next request.
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;
        
        // Fallback to configuration if not set in database
        if (string.IsNullOrEmpty(adminGroupId))
        {
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }
        
        // If no admin group is configured, allow all authenticated users (for initial setup)
        if (string.IsNullOrEmpty(adminGroupId))
        {
            return true;
        }
        
        // Only reached when some admin group is configured, either stored or in configuration.
        var userId = GetUserId();
        if (string.IsNullOrEmpty(userId))
            return false;
        
        // Example: with AdminGroupId "g1" and caller oid "u1", the result is whatever the
        // directory service reports for u1 in g1.
        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>
    /// Gets public display settings (no authentication required).
    /// Used by frontend to set up theme on app load.
    /// </summary>
    [HttpGet("display")]
    [AllowAnonymous]
    public async Task<IActionResult> GetDisplaySettings()
    {
        // Anonymous endpoint, so it returns only five display fields, none of them group ids or
        // tokens. Any failure, including in the settings service, is logged and becomes a 500.
        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            return Ok(new DisplaySettingsDto
            {
                DarkModeEnabled = settings.DarkModeEnabled,
                HeroAppId = settings.HeroAppId,
                MaxFeaturedApps = settings.MaxFeaturedApps,
                CurrencyCode = settings.CurrencyCode,
                CurrencySymbol = settings.CurrencySymbol
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving display settings");
            return StatusCode(500, new { error = "Error retrieving display settings" });
        }
    }

    /// <summary>
    /// Gets all portal settings (admin only)
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetSettings()
    {
        try
        {
            bool isAdmin;
            // The admin check has its own catch, so a directory failure yields a specific 500
            // message with the exception text in details, rather than the generic retrieval error
            // below.
            try
            {
                isAdmin = await IsAdminAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking admin permissions");
                return StatusCode(500, new { error = "Error checking admin permissions. Check Graph API configuration.", details = ex.Message });
            }
            
            // A false result, including a caller without an object id while a group is configured,
            // ends in 403.
            if (!isAdmin)
            {
                return StatusCode(403, new { error = "You do not have permission to access or modify settings. Admin access is required." });
            }

            // Read again after the admin check; the copy that IsAdminAsync read is not reused.
            var settings = await _settingsService.GetSettingsAsync();

            // Copies each stored field one to one, except the GitHub token. A null or empty token
            // passes through, so the client can tell that none is set; any other value becomes
            // StoredTokenMask. Example: a stored "abc" is sent as "********".
            var dto = new PortalSettingsDto
            {
                EmailSendAsUserId = settings.EmailSendAsUserId,
                EmailFromAddress = settings.EmailFromAddress,
                EmailPortalUrl = settings.EmailPortalUrl,
                EmailNotificationsEnabled = settings.EmailNotificationsEnabled,
                // Actionable Email settings
                ActionableEmailsEnabled = settings.ActionableEmailsEnabled,
                ActionableEmailApiBaseUrl = settings.ActionableEmailApiBaseUrl,
                ActionableEmailOriginatorId = settings.ActionableEmailOriginatorId,
                // Teams Bot settings
                TeamsBotEnabled = settings.TeamsBotEnabled,
                TeamsBotAppId = settings.TeamsBotAppId,
                TeamsBotNotifyOnApprovalRequired = settings.TeamsBotNotifyOnApprovalRequired,
                TeamsBotNotifyOnApproved = settings.TeamsBotNotifyOnApproved,
                TeamsBotNotifyOnRejected = settings.TeamsBotNotifyOnRejected,
                TeamsBotNotifyOnInstalled = settings.TeamsBotNotifyOnInstalled,
                TeamsBotNotifyOnAppPublished = settings.TeamsBotNotifyOnAppPublished,
                ApprovalRemindersEnabled = settings.ApprovalRemindersEnabled,
                ReminderIntervalDays = settings.ReminderIntervalDays,
                MaxReminderCount = settings.MaxReminderCount,
                // Request escalation
                RequestEscalationEnabled = settings.RequestEscalationEnabled,
                EscalationThresholdHours = settings.EscalationThresholdHours,
                EscalationRecipientEmail = settings.EscalationRecipientEmail,
                EscalationRecipientGroupId = settings.EscalationRecipientGroupId,
                EscalationRecipientGroupName = settings.EscalationRecipientGroupName,
                // Access Management settings
                AdminGroupId = settings.AdminGroupId,
                AdminGroupName = settings.AdminGroupName,
                ApproverGroupId = settings.ApproverGroupId,
                ApproverGroupName = settings.ApproverGroupName,
                UserAccessGroupId = settings.UserAccessGroupId,
                UserAccessGroupName = settings.UserAccessGroupName,
                RequestOnBehalfGroupId = settings.RequestOnBehalfGroupId,
                RequestOnBehalfGroupName = settings.RequestOnBehalfGroupName,
                RequireManagerApproval = settings.RequireManagerApproval,
                // Auto-create groups
                AutoCreateGroups = settings.AutoCreateGroups,
                GroupNamePrefix = settings.GroupNamePrefix,
                // Portal Customization
                MaxFeaturedApps = settings.MaxFeaturedApps,
                DarkModeEnabled = settings.DarkModeEnabled,
                HeroAppId = settings.HeroAppId,
                // Winget Repository Settings
                WingetRepoUrl = settings.WingetRepoUrl,
                GitHubPersonalAccessToken = string.IsNullOrEmpty(settings.GitHubPersonalAccessToken) ? settings.GitHubPersonalAccessToken : StoredTokenMask,
                WingetUpdateCheckEnabled = settings.WingetUpdateCheckEnabled,
                WingetUpdateCheckIntervalHours = settings.WingetUpdateCheckIntervalHours,
                WingetUpdateNotificationsEnabled = settings.WingetUpdateNotificationsEnabled,
                VerifyManifestIntegrity = settings.VerifyManifestIntegrity,
                // Deployment Cost Settings
                HelpDeskCostPerTicket = settings.HelpDeskCostPerTicket,
                CurrencyCode = settings.CurrencyCode,
                CurrencySymbol = settings.CurrencySymbol,
                // Company Branding
                CompanyName = settings.CompanyName,
                CompanyLogoBase64 = settings.CompanyLogoBase64,
                CompanyLogoContentType = settings.CompanyLogoContentType,
                SupportEmail = settings.SupportEmail,
                SupportPhone = settings.SupportPhone,
                // Notification Preferences
                EmailNotifyOnSubmitted = settings.EmailNotifyOnSubmitted,
                EmailNotifyOnApproved = settings.EmailNotifyOnApproved,
                EmailNotifyOnRejected = settings.EmailNotifyOnRejected,
                EmailNotifyOnApprovalRequired = settings.EmailNotifyOnApprovalRequired,
                EmailNotifyOnInstalled = settings.EmailNotifyOnInstalled,
                EmailNotifyOnAppPublished = settings.EmailNotifyOnAppPublished,
                // Update Check Settings
                AutoCheckUpdates = settings.AutoCheckUpdates,
                ShowUpdateNotification = settings.ShowUpdateNotification,
                LastModified = settings.LastModified,
                ModifiedBy = settings.ModifiedBy
            };

            return Ok(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving portal settings");
            return StatusCode(500, new { error = "Error retrieving settings" });
        }
    }

    /// <summary>
    /// Updates portal settings (admin only)
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> UpdateSettings([FromBody] UpdatePortalSettingsRequest request)
    {
        try
        {
            // Same split as in GetSettings, but this 500 response leaves out the exception text.
            bool isAdmin;
            try
            {
                isAdmin = await IsAdminAsync();
            }
            catch (Exception adminEx)
            {
                _logger.LogError(adminEx, "Error checking admin permissions - this may indicate a Graph API issue");
                // If we can't check permissions due to Graph API issues, deny access for security
                return StatusCode(500, new { error = "Error checking admin permissions. This may indicate a Graph API configuration issue. Check that the API client secret is valid and has the required permissions." });
            }
            
            if (!isAdmin)
            {
                return StatusCode(403, new { error = "You do not have permission to access or modify settings. Admin access is required." });
            }

            // Builds a new settings object from the request alone, so each field the request omits
            // reaches the service with the request DTO's default, not the stored value. Only the
            // token reads stored data: an echoed StoredTokenMask keeps the stored token, an empty
            // string stores empty, and any other string replaces it. GroupNamePrefix, CurrencyCode
            // and CurrencySymbol fall back to "AppStore-", "USD" and "$" only when null; an empty
            // string is kept as sent.
            var settings = new PortalSettings
            {
                EmailSendAsUserId = request.EmailSendAsUserId,
                EmailFromAddress = request.EmailFromAddress,
                EmailPortalUrl = request.EmailPortalUrl,
                EmailNotificationsEnabled = request.EmailNotificationsEnabled,
                // Actionable Email settings
                ActionableEmailsEnabled = request.ActionableEmailsEnabled,
                ActionableEmailApiBaseUrl = request.ActionableEmailApiBaseUrl,
                ActionableEmailOriginatorId = request.ActionableEmailOriginatorId,
                // Teams Bot settings
                TeamsBotEnabled = request.TeamsBotEnabled,
                TeamsBotAppId = request.TeamsBotAppId,
                TeamsBotNotifyOnApprovalRequired = request.TeamsBotNotifyOnApprovalRequired,
                TeamsBotNotifyOnApproved = request.TeamsBotNotifyOnApproved,
                TeamsBotNotifyOnRejected = request.TeamsBotNotifyOnRejected,
                TeamsBotNotifyOnInstalled = request.TeamsBotNotifyOnInstalled,
                TeamsBotNotifyOnAppPublished = request.TeamsBotNotifyOnAppPublished,
                ApprovalRemindersEnabled = request.ApprovalRemindersEnabled,
                ReminderIntervalDays = request.ReminderIntervalDays,
                MaxReminderCount = request.MaxReminderCount,
                // Request escalation
                RequestEscalationEnabled = request.RequestEscalationEnabled,
                EscalationThresholdHours = request.EscalationThresholdHours,
                EscalationRecipientEmail = request.EscalationRecipientEmail,
                EscalationRecipientGroupId = request.EscalationRecipientGroupId,
                EscalationRecipientGroupName = request.EscalationRecipientGroupName,
                // Access Management settings
                AdminGroupId = request.AdminGroupId,
                AdminGroupName = request.AdminGroupName,
                ApproverGroupId = request.ApproverGroupId,
                ApproverGroupName = request.ApproverGroupName,
                UserAccessGroupId = request.UserAccessGroupId,
                UserAccessGroupName = request.UserAccessGroupName,
                RequestOnBehalfGroupId = request.RequestOnBehalfGroupId,
                RequestOnBehalfGroupName = request.RequestOnBehalfGroupName,
                RequireManagerApproval = request.RequireManagerApproval,
                // Auto-create groups
                AutoCreateGroups = request.AutoCreateGroups,
                GroupNamePrefix = request.GroupNamePrefix ?? "AppStore-",
                // Portal Customization
                MaxFeaturedApps = request.MaxFeaturedApps,
                DarkModeEnabled = request.DarkModeEnabled,
                HeroAppId = request.HeroAppId,
                // Winget Repository Settings
                WingetRepoUrl = request.WingetRepoUrl,
                GitHubPersonalAccessToken = request.GitHubPersonalAccessToken == StoredTokenMask
                    ? (await _settingsService.GetSettingsAsync()).GitHubPersonalAccessToken
                    : request.GitHubPersonalAccessToken,
                WingetUpdateCheckEnabled = request.WingetUpdateCheckEnabled,
                WingetUpdateCheckIntervalHours = request.WingetUpdateCheckIntervalHours,
                WingetUpdateNotificationsEnabled = request.WingetUpdateNotificationsEnabled,
                VerifyManifestIntegrity = request.VerifyManifestIntegrity,
                // Deployment Cost Settings
                HelpDeskCostPerTicket = request.HelpDeskCostPerTicket,
                CurrencyCode = request.CurrencyCode ?? "USD",
                CurrencySymbol = request.CurrencySymbol ?? "$",
                // Company Branding
                CompanyName = request.CompanyName,
                CompanyLogoBase64 = request.CompanyLogoBase64,
                CompanyLogoContentType = request.CompanyLogoContentType,
                SupportEmail = request.SupportEmail,
                SupportPhone = request.SupportPhone,
                // Notification Preferences
                EmailNotifyOnSubmitted = request.EmailNotifyOnSubmitted,
                EmailNotifyOnApproved = request.EmailNotifyOnApproved,
                EmailNotifyOnRejected = request.EmailNotifyOnRejected,
                EmailNotifyOnApprovalRequired = request.EmailNotifyOnApprovalRequired,
                EmailNotifyOnInstalled = request.EmailNotifyOnInstalled,
                EmailNotifyOnAppPublished = request.EmailNotifyOnAppPublished,
                // Update Check Settings
                AutoCheckUpdates = request.AutoCheckUpdates,
                ShowUpdateNotification = request.ShowUpdateNotification
            };

            // The email claim may be missing; "Unknown" keeps the audit name non-null.
            var modifiedBy = GetUserEmail() ?? "Unknown";
            // LastModified and ModifiedBy are not set on the object above; the editor name travels
            // as a separate argument. The object the service returns, not the request, feeds the
            // response, so values the service changes or fills in are what the client sees.
            var updated = await _settingsService.UpdateSettingsAsync(settings, modifiedBy);

            // Same mapping and token masking as in GetSettings, so a saved token comes back as the
            // mask and the next save round-trips it unchanged.
            var dto = new PortalSettingsDto
            {
                EmailSendAsUserId = updated.EmailSendAsUserId,
                EmailFromAddress = updated.EmailFromAddress,
                EmailPortalUrl = updated.EmailPortalUrl,
                EmailNotificationsEnabled = updated.EmailNotificationsEnabled,
                // Actionable Email settings
                ActionableEmailsEnabled = updated.ActionableEmailsEnabled,
                ActionableEmailApiBaseUrl = updated.ActionableEmailApiBaseUrl,
                ActionableEmailOriginatorId = updated.ActionableEmailOriginatorId,
                // Teams Bot settings
                TeamsBotEnabled = updated.TeamsBotEnabled,
                TeamsBotAppId = updated.TeamsBotAppId,
                TeamsBotNotifyOnApprovalRequired = updated.TeamsBotNotifyOnApprovalRequired,
                TeamsBotNotifyOnApproved = updated.TeamsBotNotifyOnApproved,
                TeamsBotNotifyOnRejected = updated.TeamsBotNotifyOnRejected,
                TeamsBotNotifyOnInstalled = updated.TeamsBotNotifyOnInstalled,
                TeamsBotNotifyOnAppPublished = updated.TeamsBotNotifyOnAppPublished,
                ApprovalRemindersEnabled = updated.ApprovalRemindersEnabled,
                ReminderIntervalDays = updated.ReminderIntervalDays,
                MaxReminderCount = updated.MaxReminderCount,
                // Request escalation
                RequestEscalationEnabled = updated.RequestEscalationEnabled,
                EscalationThresholdHours = updated.EscalationThresholdHours,
                EscalationRecipientEmail = updated.EscalationRecipientEmail,
                EscalationRecipientGroupId = updated.EscalationRecipientGroupId,
                EscalationRecipientGroupName = updated.EscalationRecipientGroupName,
                // Access Management settings
                AdminGroupId = updated.AdminGroupId,
                AdminGroupName = updated.AdminGroupName,
                ApproverGroupId = updated.ApproverGroupId,
                ApproverGroupName = updated.ApproverGroupName,
                UserAccessGroupId = updated.UserAccessGroupId,
                UserAccessGroupName = updated.UserAccessGroupName,
                RequestOnBehalfGroupId = updated.RequestOnBehalfGroupId,
                RequestOnBehalfGroupName = updated.RequestOnBehalfGroupName,
                RequireManagerApproval = updated.RequireManagerApproval,
                // Auto-create groups
                AutoCreateGroups = updated.AutoCreateGroups,
                GroupNamePrefix = updated.GroupNamePrefix,
                // Portal Customization
                MaxFeaturedApps = updated.MaxFeaturedApps,
                DarkModeEnabled = updated.DarkModeEnabled,
                HeroAppId = updated.HeroAppId,
                // Winget Repository Settings
                WingetRepoUrl = updated.WingetRepoUrl,
                GitHubPersonalAccessToken = string.IsNullOrEmpty(updated.GitHubPersonalAccessToken) ? updated.GitHubPersonalAccessToken : StoredTokenMask,
                WingetUpdateCheckEnabled = updated.WingetUpdateCheckEnabled,
                WingetUpdateCheckIntervalHours = updated.WingetUpdateCheckIntervalHours,
                WingetUpdateNotificationsEnabled = updated.WingetUpdateNotificationsEnabled,
                VerifyManifestIntegrity = updated.VerifyManifestIntegrity,
                // Deployment Cost Settings
                HelpDeskCostPerTicket = updated.HelpDeskCostPerTicket,
                CurrencyCode = updated.CurrencyCode,
                CurrencySymbol = updated.CurrencySymbol,
                // Company Branding
                CompanyName = updated.CompanyName,
                CompanyLogoBase64 = updated.CompanyLogoBase64,
                CompanyLogoContentType = updated.CompanyLogoContentType,
                SupportEmail = updated.SupportEmail,
                SupportPhone = updated.SupportPhone,
                // Notification Preferences
                EmailNotifyOnSubmitted = updated.EmailNotifyOnSubmitted,
                EmailNotifyOnApproved = updated.EmailNotifyOnApproved,
                EmailNotifyOnRejected = updated.EmailNotifyOnRejected,
                EmailNotifyOnApprovalRequired = updated.EmailNotifyOnApprovalRequired,
                EmailNotifyOnInstalled = updated.EmailNotifyOnInstalled,
                EmailNotifyOnAppPublished = updated.EmailNotifyOnAppPublished,
                // Update Check Settings
                AutoCheckUpdates = updated.AutoCheckUpdates,
                ShowUpdateNotification = updated.ShowUpdateNotification,
                LastModified = updated.LastModified,
                ModifiedBy = updated.ModifiedBy
            };

            // Logs the same audit name that was passed to the service, including the "Unknown"
            // fallback.
            _logger.LogInformation("Portal settings updated by {User}", modifiedBy);
            return Ok(dto);
        }
        catch (DbUpdateException dbEx)
        {
            // Save failures from Entity Framework get their own message pointing at schema
            // problems; any other exception falls to the generic handler below.
            _logger.LogError(dbEx, "Database error updating portal settings");
            return StatusCode(500, new { 
                error = "Database error updating settings. This may indicate a missing migration or database schema issue. Check application logs for details." 
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating portal settings");
            return StatusCode(500, new { 
                error = "Error updating settings. Check application logs for details." 
            });
        }
    }

    /// <summary>
    /// Gets available Azure AD groups for access management
    /// </summary>
    [HttpGet("groups")]
    public async Task<IActionResult> GetAvailableGroups([FromQuery] string? search = null)
    {
        try
        {
            // Here a failing admin check is not handled separately; directory errors during it
            // land in this action's generic 500.
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { error = "You do not have permission to access or modify settings. Admin access is required." });
            }

            // search may be null and is passed on as is; the result is returned without reshaping.
            var groups = await _azureADService.GetGroupsAsync(search);
            return Ok(groups);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving groups");
            return StatusCode(500, new { error = "Error retrieving groups" });
        }
    }

    /// <summary>
    /// Searches Azure AD users for access management
    /// </summary>
    [HttpGet("users")]
    public async Task<IActionResult> SearchUsers([FromQuery] string? search = null)
    {
        try
        {
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { error = "You do not have permission to access or modify settings. Admin access is required." });
            }

            // Same shape as GetAvailableGroups: admin check, optional search text, and the service
            // result returned directly.
            var users = await _azureADService.SearchUsersAsync(search);
            return Ok(users);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching users");
            return StatusCode(500, new { error = "Error searching users" });
        }
    }

    /// <summary>
    /// Gets details for a specific user by ID from Azure AD/EntraID
    /// </summary>
    [HttpGet("users/{userId}")]
    public async Task<IActionResult> GetUserById(string userId)
    {
        try
        {
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { error = "Admin access required." });
            }

            var userDetails = await _azureADService.GetUserDetailsAsync(userId);
            // A null result from the directory service becomes 404, and an exception becomes 500.
            // On success the details are mapped by position into AzureADUser, with Email in both
            // the third and fourth arguments and a null DisplayName replaced by "Unknown".
            if (userDetails == null)
            {
                return NotFound(new { error = "User not found" });
            }

            // Return as AzureADUser format for compatibility with frontend
            return Ok(new AzureADUser(
                userDetails.Id,
                userDetails.DisplayName ?? "Unknown",
                userDetails.Email,
                userDetails.Email
            ));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error looking up user {UserId}", userId);
            return StatusCode(500, new { error = "Error looking up user" });
        }
    }

    /// <summary>
    /// Tests Teams bot notification by sending a test message to the current user
    /// </summary>
    [HttpPost("teams/test")]
    public async Task<IActionResult> TestTeamsBot()
    {
        try
        {
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { error = "Admin access required" });
            }

            // The test message goes to the caller's own object id, so a caller without one gets
            // 401 even after passing the admin check. That happens when no admin group is
            // configured.
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized(new { success = false, message = "Unable to determine user identity" });
            }
            
            // A false return is treated as a delivery failure and reported as 400; only exceptions
            // produce 500.
            var result = await _teamsNotificationService.SendTestNotificationAsync(userId);
            
            if (result)
            {
                _logger.LogInformation("Teams bot test notification sent successfully by {User}", GetUserEmail());
                return Ok(new { success = true, message = "Test notification sent! Check your Teams chat." });
            }
            else
            {
                return BadRequest(new { success = false, message = "Failed to send test notification. Make sure the bot is installed for your account in Teams (check BotConversationReferences table)." });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending Teams bot test notification");
            // Reports the inner exception's message when one exists, else the outer message, in
            // the same success/message shape as the other responses.
            var errorMessage = ex.InnerException?.Message ?? ex.Message;
            return StatusCode(500, new { success = false, message = $"Error sending test notification: {errorMessage}" });
        }
    }

    /// <summary>
    /// Creates a new Entra ID group
    /// </summary>
    [HttpPost("groups")]
    public async Task<IActionResult> CreateGroup([FromBody] CreateGroupRequestDto request)
    {
        try
        {
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { error = "You do not have permission to create groups. Admin access is required." });
            }

            // Null, empty or whitespace names are rejected before any directory call.
            if (string.IsNullOrWhiteSpace(request.DisplayName))
            {
                return BadRequest(new { error = "Group name is required" });
            }

            // Maps the API DTO to the core request record by named arguments; the mail and
            // security flags pass through unchecked.
            var createRequest = new CreateGroupRequest(
                DisplayName: request.DisplayName,
                Description: request.Description,
                MailEnabled: request.MailEnabled,
                SecurityEnabled: request.SecurityEnabled
            );

            var result = await _azureADService.CreateGroupAsync(createRequest);

            // Failures reported in the result, as opposed to thrown, become 400 with the service
            // message or a fallback text.
            if (!result.Success)
            {
                _logger.LogWarning("Failed to create group {GroupName}: {Error}", request.DisplayName, result.ErrorMessage);
                return BadRequest(new CreateGroupResponseDto
                {
                    Success = false,
                    Message = result.ErrorMessage ?? "Failed to create group"
                });
            }

            _logger.LogInformation("Group {GroupName} created by {User}", result.GroupName, GetUserEmail());
            // ErrorMessage is passed as Message on success too, so any text the service attached
            // reaches the client.
            return Ok(new CreateGroupResponseDto
            {
                Success = true,
                Id = result.GroupId,
                DisplayName = result.GroupName,
                Message = result.ErrorMessage
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating group {GroupName}", request.DisplayName);
            return StatusCode(500, new { error = "Error creating group" });
        }
    }

    /// <summary>
    /// Gets all category settings (categories with custom colors and icons).
    /// </summary>
    [HttpGet("categories")]
    [AllowAnonymous]
    public async Task<IActionResult> GetCategorySettings()
    {
        try
        {
            // Returns the entity rows themselves, sorted by name, to anonymous callers; an empty
            // table gives an empty list.
            var categories = await _dbContext.CategorySettings
                .OrderBy(c => c.CategoryName)
                .ToListAsync();
            return Ok(categories);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving category settings");
            return StatusCode(500, new { error = "Error retrieving category settings" });
        }
    }

    /// <summary>
    /// Updates category settings (admin only).
    /// </summary>
    [HttpPost("categories")]
    public async Task<IActionResult> UpdateCategorySettings([FromBody] List<CategorySettingDto> categories)
    {
        try
        {
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { error = "Admin access required to update category settings" });
            }

            // Loads every stored category once, so the loop matches in memory instead of querying
            // per entry.
            var existing = await _dbContext.CategorySettings.ToListAsync();
            // Keys use the default string comparer, so matching is exact and case sensitive:
            // "Office" and "office" are different categories. Two stored rows with the same name
            // would make ToDictionary throw, which the catch turns into a 500.
            var existingByName = existing.ToDictionary(c => c.CategoryName);

            foreach (var dto in categories)
            {
                // Entries with null, empty or whitespace names are skipped rather than rejected,
                // so the call still succeeds.
                if (string.IsNullOrWhiteSpace(dto.CategoryName))
                    continue;

                // Upsert: a known name has its Color and Icon overwritten with whatever the entry
                // carries, null included.
                if (existingByName.TryGetValue(dto.CategoryName, out var existingCategory))
                {
                    existingCategory.Color = dto.Color;
                    existingCategory.Icon = dto.Icon;
                }
                else
                {
                    // New rows are not added to existingByName, so a new name listed twice in one
                    // request is added twice.
                    _dbContext.CategorySettings.Add(new CategorySetting
                    {
                        CategoryName = dto.CategoryName,
                        Color = dto.Color,
                        Icon = dto.Icon
                    });
                }
            }

            // One SaveChangesAsync commits all updates and inserts together. Stored categories
            // missing from the list are left untouched, so removal goes only through
            // DeleteCategorySetting.
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Category settings updated by {User}", GetUserEmail());
            return Ok(new { message = "Category settings updated" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating category settings");
            return StatusCode(500, new { error = "Error updating category settings" });
        }
    }

    /// <summary>
    /// Deletes a category setting (admin only).
    /// </summary>
    [HttpDelete("categories/{categoryName}")]
    public async Task<IActionResult> DeleteCategorySetting(string categoryName)
    {
        try
        {
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { error = "Admin access required to delete category settings" });
            }

            // Looks up by exact name in the database query; no match gives null.
            var category = await _dbContext.CategorySettings
                .FirstOrDefaultAsync(c => c.CategoryName == categoryName);
            // A missing category is not an error: the call still returns 200, so repeating a
            // delete has the same result.
            if (category != null)
            {
                _dbContext.CategorySettings.Remove(category);
                await _dbContext.SaveChangesAsync();
                _logger.LogInformation("Category setting '{Category}' deleted by {User}", categoryName, GetUserEmail());
            }
            return Ok(new { message = "Category setting deleted" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting category setting {CategoryName}", categoryName);
            return StatusCode(500, new { error = "Error deleting category setting" });
        }
    }
}
