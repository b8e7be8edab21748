/*
 * Carries an admin's full set of portal settings as init-only properties grouped by area: email,
 * Teams bot, reminders, escalation, Entra ID groups, features, display, WinGet, ROI costs,
 * branding and update checks. Any property left unset when the record is built keeps its
 * initializer value. Only three properties carry data-annotation rules: the non-negative range on
 * HelpDeskCostPerTicket and the two currency length limits.
 */
using System.ComponentModel.DataAnnotations;

namespace AppRequestPortal.API.DTOs;

public record UpdatePortalSettingsRequest
{
    // Email Notification Settings
    public string? EmailSendAsUserId { get; init; }
    public string? EmailFromAddress { get; init; }
    public string? EmailPortalUrl { get; init; }
    public bool EmailNotificationsEnabled { get; init; }
    /// <summary>
    /// Defaults to true even though EmailNotificationsEnabled defaults to false, so a request that
    /// sets neither has actionable emails on while email notifications as a whole are off.
    /// </summary>
    public bool ActionableEmailsEnabled { get; init; } = true;
    public string? ActionableEmailApiBaseUrl { get; init; }
    public string? ActionableEmailOriginatorId { get; init; }

    // Teams Bot Settings
    public bool TeamsBotEnabled { get; init; }
    public string? TeamsBotAppId { get; init; }
    /// <summary>
    /// Each per-event Teams flag defaults to true, so with the bot enabled every listed event
    /// notifies unless it is turned off explicitly.
    /// </summary>
    public bool TeamsBotNotifyOnApprovalRequired { get; init; } = true;
    public bool TeamsBotNotifyOnApproved { get; init; } = true;
    public bool TeamsBotNotifyOnRejected { get; init; } = true;
    public bool TeamsBotNotifyOnInstalled { get; init; } = true;
    public bool TeamsBotNotifyOnAppPublished { get; init; } = true;

    // Approval Reminder Settings
    public bool ApprovalRemindersEnabled { get; init; }
    /// <summary>
    /// No range attribute applies here, so zero or negative interval and count values pass model
    /// validation unchanged.
    /// </summary>
    public int ReminderIntervalDays { get; init; } = 2;
    public int MaxReminderCount { get; init; } = 3;

    // Escalation Settings
    public bool RequestEscalationEnabled { get; init; }
    /// <summary>
    /// 48 hours is two days, matching the default reminder interval of 2 days.
    /// </summary>
    public int EscalationThresholdHours { get; init; } = 48;
    public string? EscalationRecipientEmail { get; init; }
    public string? EscalationRecipientGroupId { get; init; }
    public string? EscalationRecipientGroupName { get; init; }

    // Entra ID Group Settings
    public string? AdminGroupId { get; init; }
    public string? AdminGroupName { get; init; }
    public string? ApproverGroupId { get; init; }
    public string? ApproverGroupName { get; init; }
    public string? UserAccessGroupId { get; init; }
    public string? UserAccessGroupName { get; init; }
    public string? RequestOnBehalfGroupId { get; init; }
    public string? RequestOnBehalfGroupName { get; init; }

    // Feature Settings
    public bool RequireManagerApproval { get; init; } = true;
    public bool AutoCreateGroups { get; init; } = true;
    /// <summary>
    /// Nullable despite its default, so an explicit null replaces "AppStore-" rather than falling
    /// back to it.
    /// </summary>
    public string? GroupNamePrefix { get; init; } = "AppStore-";

    // Portal Display Settings
    public int MaxFeaturedApps { get; init; }
    public bool DarkModeEnabled { get; init; } = false;

    // About Section
    public string? HeroAppId { get; init; }

    // WinGet Community Repository Settings (Admin-configurable)
    public string? WingetRepoUrl { get; init; }
    public string? GitHubPersonalAccessToken { get; init; }

    // WinGet Update Monitoring Settings
    public bool WingetUpdateCheckEnabled { get; init; }
    /// <summary>
    /// Interval is in hours; the default of 24 means one check per day.
    /// </summary>
    public int WingetUpdateCheckIntervalHours { get; init; } = 24;
    public bool WingetUpdateNotificationsEnabled { get; init; }
    public bool VerifyManifestIntegrity { get; init; }

    // ROI / Cost Calculation Settings
    [Range(0, double.MaxValue)]
    public decimal HelpDeskCostPerTicket { get; init; } = 22.00m;

    /// <summary>
    /// StringLength sets only a maximum, so "USD" (3 characters) passes and an empty string also
    /// passes.
    /// </summary>
    [StringLength(3)]
    public string CurrencyCode { get; init; } = "USD";

    /// <summary>
    /// Allows up to 5 characters, so multi-character symbols such as "CHF" or "kr" fit.
    /// </summary>
    [StringLength(5)]
    public string CurrencySymbol { get; init; } = "$";

    // Branding & Support Contact Settings
    public string? CompanyName { get; init; }
    /// <summary>
    /// The logo is held as Base64 text, with its MIME type in the next property.
    /// </summary>
    public string? CompanyLogoBase64 { get; init; }
    public string? CompanyLogoContentType { get; init; }
    public string? SupportEmail { get; init; }
    public string? SupportPhone { get; init; }

    // Per-Notification Email Triggers (granular notification control)
    public bool EmailNotifyOnSubmitted { get; init; } = true;
    public bool EmailNotifyOnApproved { get; init; } = true;
    public bool EmailNotifyOnRejected { get; init; } = true;
    public bool EmailNotifyOnApprovalRequired { get; init; } = true;
    public bool EmailNotifyOnInstalled { get; init; } = true;
    public bool EmailNotifyOnAppPublished { get; init; } = true;

    // Auto-Update Check Settings
    public bool AutoCheckUpdates { get; init; } = true;
    public bool ShowUpdateNotification { get; init; } = true;
}
