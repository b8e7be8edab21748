/*
 * Holds the portal's configuration as one immutable record of init-only properties, grouped by
 * concern into email, Teams bot, reminders, escalation, security groups, UI, WinGet, cost,
 * branding and metadata. Any property not set by an object initializer keeps the default written
 * beside it. Because it is a record, two instances are equal when every property matches, and a
 * changed copy is made with a with-expression rather than by mutation. Nullable strings start as
 * null, so readers must treat null as unset.
 */
namespace AppRequestPortal.API.DTOs;

/// <summary>
/// Data transfer object for portal configuration settings.
/// </summary>
public record PortalSettingsDto
{
    #region Email Settings

    public string? EmailSendAsUserId { get; init; }
    public string? EmailFromAddress { get; init; }
    public string? EmailPortalUrl { get; init; }
    /// <summary>
    /// Bool defaults differ by group: the notification toggles start true, while the Teams bot,
    /// reminders, escalation and update checks start false.
    /// </summary>
    public bool EmailNotificationsEnabled { get; init; } = true;

    #endregion

    #region Actionable Email Settings

    public bool ActionableEmailsEnabled { get; init; } = true;
    public string? ActionableEmailApiBaseUrl { get; init; }
    public string? ActionableEmailOriginatorId { get; init; }

    #endregion

    #region Teams Bot Settings

    public bool TeamsBotEnabled { get; init; } = false;
    public string? TeamsBotAppId { get; init; }
    public bool TeamsBotNotifyOnApprovalRequired { get; init; } = true;
    public bool TeamsBotNotifyOnApproved { get; init; } = true;
    public bool TeamsBotNotifyOnRejected { get; init; } = true;
    public bool TeamsBotNotifyOnInstalled { get; init; } = true;
    public bool TeamsBotNotifyOnAppPublished { get; init; } = true;

    #endregion

    #region Approval Reminders

    public bool ApprovalRemindersEnabled { get; init; } = false;
    /// <summary>
    /// These are plain ints with no range check here, so zero or a negative value is stored exactly
    /// as given.
    /// </summary>
    public int ReminderIntervalDays { get; init; } = 2;
    public int MaxReminderCount { get; init; } = 3;

    #endregion

    #region Request Escalation

    public bool RequestEscalationEnabled { get; init; } = false;
    /// <summary>
    /// The default of 48 is two days counted in hours, unlike ReminderIntervalDays, which counts
    /// days.
    /// </summary>
    public int EscalationThresholdHours { get; init; } = 48;
    public string? EscalationRecipientEmail { get; init; }
    public string? EscalationRecipientGroupId { get; init; }
    public string? EscalationRecipientGroupName { get; init; }

    #endregion

    #region Security & Authentication

    public string? AdminGroupId { get; init; }
    public string? AdminGroupName { get; init; }
    public string? ApproverGroupId { get; init; }
    public string? ApproverGroupName { get; init; }
    public string? UserAccessGroupId { get; init; }
    public string? UserAccessGroupName { get; init; }
    public string? RequestOnBehalfGroupId { get; init; }
    public string? RequestOnBehalfGroupName { get; init; }
    public bool RequireManagerApproval { get; init; } = false;
    public bool AutoCreateGroups { get; init; } = true;
    /// <summary>
    /// This property is nullable but starts as "AppStore-", so an explicit null in an initializer
    /// replaces the prefix, and both values are possible.
    /// </summary>
    public string? GroupNamePrefix { get; init; } = "AppStore-";

    #endregion

    #region UI Defaults

    public int MaxFeaturedApps { get; init; } = 10;
    public bool DarkModeEnabled { get; init; } = true;
    public string? HeroAppId { get; init; }

    #endregion

    #region WinGet & Updates Settings

    public string? WingetRepoUrl { get; init; }
    public string? GitHubPersonalAccessToken { get; init; }
    public bool WingetUpdateCheckEnabled { get; init; } = false;
    public int WingetUpdateCheckIntervalHours { get; init; } = 24;
    public bool WingetUpdateNotificationsEnabled { get; init; } = false;
    public bool VerifyManifestIntegrity { get; init; } = true;

    #endregion

    #region Cost / ROI Settings

    /// <summary>
    /// Decimal keeps the scale of the literal, so the default is stored as 22.00 and not as 22.
    /// </summary>
    public decimal HelpDeskCostPerTicket { get; init; } = 22.00m;
    /// <summary>
    /// The code and the symbol are separate non-nullable strings with their own defaults, so
    /// changing one never updates the other.
    /// </summary>
    public string CurrencyCode { get; init; } = "USD";
    public string CurrencySymbol { get; init; } = "$";

    #endregion

    #region Company Branding

    public string? CompanyName { get; init; }
    /// <summary>
    /// The Base64 text and its content type are independent nullable strings, and nothing here
    /// checks that they are set together.
    /// </summary>
    public string? CompanyLogoBase64 { get; init; }
    public string? CompanyLogoContentType { get; init; }
    public string? SupportEmail { get; init; }
    public string? SupportPhone { get; init; }
    #endregion

    #region Email Notification Settings

    public bool EmailNotifyOnSubmitted { get; init; } = true;
    public bool EmailNotifyOnApproved { get; init; } = true;
    public bool EmailNotifyOnRejected { get; init; } = true;
    public bool EmailNotifyOnApprovalRequired { get; init; } = true;
    public bool EmailNotifyOnInstalled { get; init; } = true;
    public bool EmailNotifyOnAppPublished { get; init; } = true;

    #endregion

    #region Auto-Update Settings

    public bool AutoCheckUpdates { get; init; } = true;
    public bool ShowUpdateNotification { get; init; } = true;

    #endregion

    #region Metadata

    /// <summary>
    /// This has no default, so it stays null until a value is assigned, and its DateTimeKind is not
    /// fixed here.
    /// </summary>
    public DateTime? LastModified { get; init; }
    public string? ModifiedBy { get; init; }

    #endregion
}
