/*
 * Tracks one update rollout of an app from FromVersion to ToVersion: its status, the packaging job
 * and Intune app it uses, the ring it has reached, and its pause, error and completion details.
 * Its per-deployment rings are held in Rings.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// One rollout of an app update through its rings, from packaging to completion.
/// </summary>
public class UpdateDeployment
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AppId { get; set; } = string.Empty;
    public string? FromVersion { get; set; }
    public string ToVersion { get; set; } = string.Empty;
    public UpdateDeploymentStatus Status { get; set; }
    public string? PackagingJobId { get; set; }
    public string? UpdateIntuneAppId { get; set; }
    public int CurrentRingOrder { get; set; }
    /// <summary>
    /// Health gates in whole percents and hours. The defaults of 95, 10 and 24 match
    /// UpdateRingTemplate's.
    /// </summary>
    public int MinSuccessRatePercent { get; set; } = 95;
    public int MaxFailureRatePercent { get; set; } = 10;
    public int MinEvaluationPeriodHours { get; set; } = 24;
    public string? InitiatedBy { get; set; }
    public DateTime InitiatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? PausedAt { get; set; }
    public string? PausedBy { get; set; }
    public string? PauseReason { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? CompletedAt { get; set; }

    // Navigation properties
    public App App { get; set; } = null!;
    public ICollection<UpdateDeploymentRing> Rings { get; set; } = new List<UpdateDeploymentRing>();
}
