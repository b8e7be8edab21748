namespace AppRequestPortal.Core.Models;

/// <summary>
/// Rollout plan for one app: staged rings of Entra groups, or a single public deployment when
/// UseRings is false.
/// </summary>
public class AppUpdateRingConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Per-app record; the template supplies shared timing, while the fields here override or
    /// record local policy.
    /// </summary>
    public string AppId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Reference to a reusable template that defines ring timing and environment setup.</summary>
    public string? TemplateId { get; set; }
    public UpdateRingTemplate? Template { get; set; }

    /// <summary>
    /// When true, user-defined ring groups are deployed to Entra groups.
    /// When false, the portal deploys the app as "public" (AllDevices) to
    /// no pre-selected groups — admins can select groups later in Intune.
    /// </summary>
    public bool UseRings { get; set; }

    /// <summary>
    /// When <see cref="UseRings"/> is false (public deployment), these describe the
    /// target at deploy time. Used by the UI to show which group/filter is selected.
    /// </summary>
    public string RinglessTarget { get; set; } = "AllDevices"; // "AllDevices" | "AllUsers"
    /// <summary>
    /// Kept as strings rather than enums, so values outside the listed set are not rejected here.
    /// </summary>
    public string RinglessFilterType { get; set; } = "None"; // "None" | "Include" | "Exclude"

    /// <summary>Minimum success rate (%) Intune must report before auto-advancing. Internal policy record — not synced to Intune.</summary>
    public int MinSuccessRatePercent { get; set; } = 95;

    /// <summary>Maximum failure rate (%) Intune may report before auto-advancing. Internal policy record — not synced to Intune.</summary>
    public int MaxFailureRatePercent { get; set; } = 10;

    /// <summary>Minimum hours to wait after deployment before auto-advancing. Internal policy record — not synced to Intune.</summary>
    public int MinEvaluationPeriodHours { get; set; } = 24;

    /// <summary>Timestamp when properties were last modified via the app portal.</summary>
    public DateTime? ModifiedAt { get; set; }

    /// <summary>Filter ID used for the public deploy when no rings are configured.</summary>
    public string? RinglessFilterId { get; set; }

    /// <summary>Display name of the filter used for the public deploy.</summary>
    public string? RinglessFilterName { get; set; }

    // Navigation properties
    public App App { get; set; } = null!;
    /// <summary>
    /// Used only when UseRings is true; rings deploy in RingOrder order.
    /// </summary>
    public ICollection<AppUpdateRing> CustomRings { get; set; } = new List<AppUpdateRing>();
}
