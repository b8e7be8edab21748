namespace AppRequestPortal.Core.Models;

/// <summary>
/// A ring of one deployment, copied from the app's ring config when the deployment is made.
/// </summary>
public class UpdateDeploymentRing
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UpdateDeploymentId { get; set; } = string.Empty;
    public int RingOrder { get; set; }
    public string RingName { get; set; } = string.Empty;
    public string TargetType { get; set; } = "Group";
    public int DelayDays { get; set; } = 0;
    public int AvailableAfterDays { get; set; } = 0;
    public string? AvailableAtTime { get; set; }
    public int? DeadlineAfterDays { get; set; }
    public string? DeadlineAtTime { get; set; }
    public string InstallBehavior { get; set; } = "System";
    public string DeviceRestartBehavior { get; set; } = "BasedOnReturnCode";
    public string EndUserNotification { get; set; } = "ShowAll";
    public string DeliveryOptimizationPriority { get; set; } = "NotConfigured";
    public bool RestartGracePeriodEnabled { get; set; } = true;
    public int RestartGracePeriodMinutes { get; set; } = 1440;
    public int RestartCountdownMinutes { get; set; } = 15;
    public bool AllowSnoozeRestart { get; set; } = true;
    public int SnoozeDurationMinutes { get; set; } = 240;
    public bool UseDeviceTimeZone { get; set; } = true;
    public string? FilterId { get; set; }
    public string? FilterName { get; set; }
    public string FilterType { get; set; } = "None";
    public DeploymentRingStatus Status { get; set; }
    public DateTime? ScheduledStartDate { get; set; }
    public DateTime? ActualStartDate { get; set; }
    public DateTime? CompletedDate { get; set; }

    // Navigation properties
    public UpdateDeployment Deployment { get; set; } = null!;
    public ICollection<UpdateDeploymentRingGroup> Groups { get; set; } = new List<UpdateDeploymentRingGroup>();
}

public class UpdateDeploymentRingGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string DeploymentRingId { get; set; } = string.Empty;
    public string EntraGroupId { get; set; } = string.Empty;
    public string EntraGroupName { get; set; } = string.Empty;
    public string? IntuneAssignmentId { get; set; }

    // Navigation properties
    public UpdateDeploymentRing Ring { get; set; } = null!;
}
