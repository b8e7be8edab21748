namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Defines all audit action types used throughout the application.
/// Following a consistent naming convention: {Entity}.{Action}
/// </summary>
public static class AuditActions
{
    // Request Actions
    public const string RequestCreated = "Request.Created";
    /// <summary>
    /// These strings are written into the audit trail. Changing a value leaves older entries under
    /// the old label. Being const, they are also baked into any assembly compiled against them.
    /// </summary>
    public const string RequestApproved = "Request.Approved";
    public const string RequestRejected = "Request.Rejected";
    public const string RequestCancelled = "Request.Cancelled";

    // App Actions
    public const string AppSynced = "App.Synced";
    public const string AppUpdated = "App.Updated";
    public const string AppVisibilityChanged = "App.VisibilityChanged";
    public const string AppWorkflowChanged = "App.WorkflowChanged";
    public const string AppPublished = "App.Published";

    // Settings Actions
    public const string SettingsUpdated = "Settings.Updated";
    /// <summary>
    /// Branding and Terms use their own prefixes, not Settings.
    /// </summary>
    public const string BrandingUpdated = "Branding.Updated";
    public const string TermsUpdated = "Terms.Updated";

    // User Actions
    public const string UserSignIn = "User.SignIn";
    public const string UserAcceptedTerms = "User.AcceptedTerms";

    // Group Actions
    public const string GroupCreated = "Group.Created";
    /// <summary>
    /// The member name puts User first, but the value keeps Group as the entity prefix, so it
    /// matches AuditEntityTypes.Group.
    /// </summary>
    public const string UserAddedToGroup = "Group.UserAdded";
}

/// <summary>
/// Defines all entity types used in audit logging.
/// </summary>
public static class AuditEntityTypes
{
    /// <summary>
    /// Each value equals the prefix of its matching action strings.
    /// </summary>
    public const string Request = "Request";
    public const string App = "App";
    public const string Settings = "Settings";
    public const string Branding = "Branding";
    public const string Terms = "Terms";
    public const string User = "User";
    public const string Group = "Group";
}
