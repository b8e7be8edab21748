namespace AppRequestPortal.Core.Models;

/// <summary>
/// A named set of update rings with the health gates that an app's ring config can inherit.
/// </summary>
public class UpdateRingTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public int MinSuccessRatePercent { get; set; } = 95;
    public int MaxFailureRatePercent { get; set; } = 10;
    public int MinEvaluationPeriodHours { get; set; } = 24;

    // Navigation properties
    public ICollection<UpdateRingTemplateRing> Rings { get; set; } = new List<UpdateRingTemplateRing>();
}

/// <summary>
/// One ring of a template, with the same settings as an app's custom ring.
/// </summary>
public class UpdateRingTemplateRing
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UpdateRingTemplateId { get; set; } = string.Empty;
    public int RingOrder { get; set; }
    public string Name { get; set; } = string.Empty;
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

    // Navigation properties
    public UpdateRingTemplate Template { get; set; } = null!;
    public ICollection<UpdateRingTemplateRingGroup> Groups { get; set; } = new List<UpdateRingTemplateRingGroup>();
}

public class UpdateRingTemplateRingGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UpdateRingTemplateRingId { get; set; } = string.Empty;
    public string EntraGroupId { get; set; } = string.Empty;
    public string EntraGroupName { get; set; } = string.Empty;

    // Navigation properties
    public UpdateRingTemplateRing Ring { get; set; } = null!;
}
