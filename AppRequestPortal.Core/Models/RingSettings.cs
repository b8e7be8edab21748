namespace AppRequestPortal.Core.Models;

/// <summary>
/// When a ring's assignment becomes available and due, how the install behaves on the device and
/// which filter narrows it; a template's rings and a deployment's rings share these settings.
/// </summary>
public abstract class RingSettings
{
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
}
