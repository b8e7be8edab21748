namespace AppRequestPortal.Core.Models;

/// <summary>
/// One user's request for one app, carried from submission through approval stages to install
/// status.
/// </summary>
public class AppRequest
{
    /// <summary>
    /// The id is generated on construction, so a new request has a key before it is saved.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AppId { get; set; } = string.Empty;
    /// <summary>
    /// The target user ID — either the requester themselves (for self-imposed requests)
    /// or the user the request is ON BEHALF OF (for delegated requests submitted by an
    /// approver, admin, or champion). Approvers and champions are shown notifications for
    /// their own pending workflow tasks; the target user is shown their install status.
    /// </summary>
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Email and display name are copied onto the request, so they show what was known at
    /// submission time.
    /// </summary>
    public string UserEmail { get; set; } = string.Empty;
    public string UserDisplayName { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    /// <summary>
    /// Status covers the approval outcome; InstallStatus below tracks the device side on its own.
    /// </summary>
    public RequestStatus Status { get; set; }
    public string? Justification { get; set; }
    /// <summary>
    /// Set in UTC on construction; other timestamps should also be UTC so they compare correctly.
    /// </summary>
    public DateTime RequestedDate { get; set; } = DateTime.UtcNow;
    public DateTime? ReviewedDate { get; set; }
    public string? ReviewedBy { get; set; }
    public string? ReviewerEmail { get; set; }
    public string? ReviewComments { get; set; }
    public string? RejectedReason { get; set; }
    public DateTime? CompletedDate { get; set; }
    /// <summary>
    /// Index into the workflow's stages by StageOrder; a value of zero is the default before any
    /// stage is recorded.
    /// </summary>
    public int CurrentApprovalStage { get; set; }
    public DateTime? LastReminderSentDate { get; set; }
    /// <summary>
    /// Reminder and escalation counters start at zero and go with the matching last-sent dates.
    /// </summary>
    public int ReminderCount { get; set; } = 0;

    // =========================================================================
    // Delegated ("On Behalf Of") Request Tracking
    // =========================================================================

    /// <summary>
    /// Azure AD OID of the person this request was submitted on behalf of.
    /// Null or empty for standard self-imposed requests.
    /// </summary>
    public string? RequestedOnBehalfOfUserId { get; set; }

    /// <summary>Lowercase UPN of the on-behalf-of user, for easy lookup and display.</summary>
    public string? RequestedOnBehalfOfEmail { get; set; }

    /// <summary>Display name of the on-behalf-of user as returned by Graph, if resolved.</summary>
    public string? RequestedOnBehalfOfDisplayName { get; set; }

    // =========================================================================
    // Install Status Tracking
    // =========================================================================

    public InstallStatus InstallStatus { get; set; }

    /// <summary>When the install status was last checked</summary>
    public DateTime? InstallStatusLastChecked { get; set; }

    /// <summary>Error detail from the last install status check</summary>
    public string? InstallStatusErrorMessage { get; set; }

    /// <summary>The assignment ID that was created on approval via Graph API (for idempotent cleanup)</summary>
    public string? IntuneAssignmentId { get; set; }

    public DateTime? LastEscalationDate { get; set; }
    public int EscalationCount { get; set; } = 0;

    /// <summary>Random token for "Yes, it worked!" / "No, it failed" explicit feedback links in emails</summary>
    public string? ActionToken { get; set; }

    // Navigation properties
    public App App { get; set; } = null!;
    /// <summary>
    /// Approvals already given for this request, which may span several stages.
    /// </summary>
    public ICollection<RequestApproval> Approvals { get; set; } = [];
}
