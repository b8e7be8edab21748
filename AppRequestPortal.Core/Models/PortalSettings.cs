/*
 * Settings for the whole portal, grouped by area: email, actionable email, Teams bot, reminders
 * and escalation, SLA, access groups, storefront, winget updates, cost, branding, per-event email
 * switches and update checks. The property initializers give a newly constructed instance its
 * defaults, so any value not stored or seeded keeps them. LastModified and ModifiedBy record the
 * latest change.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// The portal's settings, one row (Id 1), first seeded from configuration.
/// </summary>
public class PortalSettings
{
    public int Id { get; set; } = 1;

    public string? EmailSendAsUserId { get; set; }
    public string? EmailFromAddress { get; set; }
    public string? EmailPortalUrl { get; set; }
    public bool EmailNotificationsEnabled { get; set; } = true;

    public bool ActionableEmailsEnabled { get; set; } = true;
    public string? ActionableEmailApiBaseUrl { get; set; }
    public string? ActionableEmailOriginatorId { get; set; }

    /// <summary>
    /// TeamsBotEnabled defaults off, while the per-event Teams switches below it default on.
    /// </summary>
    public bool TeamsBotEnabled { get; set; } = false;
    public string? TeamsBotAppId { get; set; }
    public bool TeamsBotNotifyOnApprovalRequired { get; set; } = true;
    public bool TeamsBotNotifyOnApproved { get; set; } = true;
    public bool TeamsBotNotifyOnRejected { get; set; } = true;
    public bool TeamsBotNotifyOnInstalled { get; set; } = true;
    public bool TeamsBotNotifyOnAppPublished { get; set; } = true;

    public bool ApprovalRemindersEnabled { get; set; } = false;
    public int ReminderIntervalDays { get; set; } = 2;
    public int MaxReminderCount { get; set; } = 3;

    public bool RequestEscalationEnabled { get; set; } = false;
    /// <summary>
    /// The 48-hour default matches the default SLA approval target further down.
    /// </summary>
    public int EscalationThresholdHours { get; set; } = 48;
    public string? EscalationRecipientEmail { get; set; }
    public string? EscalationRecipientGroupId { get; set; }
    public string? EscalationRecipientGroupName { get; set; }

    /// <summary>
    /// Hours to approve a request, and the elapsed hours after which it counts as at risk.
    /// </summary>
    public int SlaTargetApprovalHours { get; set; } = 48;
    /// <summary>
    /// With the defaults, the warning threshold of 24 hours is half of the 48-hour target, or 50
    /// percent.
    /// </summary>
    public int SlaWarningThresholdHours { get; set; } = 24;

    public string? AdminGroupId { get; set; }
    public string? AdminGroupName { get; set; }
    public string? ApproverGroupId { get; set; }
    public string? ApproverGroupName { get; set; }
    public string? UserAccessGroupId { get; set; }
    public string? UserAccessGroupName { get; set; }
    public string? RequestOnBehalfGroupId { get; set; }
    public string? RequestOnBehalfGroupName { get; set; }
    public bool RequireManagerApproval { get; set; } = false;
    public bool AutoCreateGroups { get; set; } = true;
    public string? GroupNamePrefix { get; set; } = "AppStore-";

    public int MaxFeaturedApps { get; set; } = 10;
    public bool DarkModeEnabled { get; set; } = true;
    public string? HeroAppId { get; set; }

    public string? WingetRepoUrl { get; set; }
    public string? GitHubPersonalAccessToken { get; set; }
    public bool WingetUpdateCheckEnabled { get; set; } = false;
    /// <summary>
    /// The default of 24 hours means the update check runs once a day.
    /// </summary>
    public int WingetUpdateCheckIntervalHours { get; set; } = 24;
    public bool WingetUpdateNotificationsEnabled { get; set; } = false;
    public bool VerifyManifestIntegrity { get; set; } = true;

    /// <summary>
    /// A decimal keeps the money amount exact. Nothing ties CurrencyCode to CurrencySymbol, so
    /// changing one currency means setting both, for example "USD" with "$".
    /// </summary>
    public decimal HelpDeskCostPerTicket { get; set; } = 22.00m;
    public string CurrencyCode { get; set; } = "USD";
    public string CurrencySymbol { get; set; } = "$";

    public string? CompanyName { get; set; }
    /// <summary>
    /// The logo is stored as base64 text, and its content type is held separately in the next
    /// field.
    /// </summary>
    public string? CompanyLogoBase64 { get; set; }
    public string? CompanyLogoContentType { get; set; }
    public string? SupportEmail { get; set; }
    public string? SupportPhone { get; set; }

    public bool EmailNotifyOnSubmitted { get; set; } = true;
    public bool EmailNotifyOnApproved { get; set; } = true;
    public bool EmailNotifyOnRejected { get; set; } = true;
    public bool EmailNotifyOnApprovalRequired { get; set; } = true;
    public bool EmailNotifyOnInstalled { get; set; } = true;
    public bool EmailNotifyOnAppPublished { get; set; } = true;

    public bool AutoCheckUpdates { get; set; } = true;
    public bool ShowUpdateNotification { get; set; } = true;

    /// <summary>
    /// Set to the UTC time when the object is constructed; nothing in this class refreshes it when
    /// a setting changes.
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    public string? ModifiedBy { get; set; }
}
