/*
 * Models one rollout ring in an app's update ring configuration, along with the Entra groups it
 * targets. Each ring refers back to its AppUpdateRingConfig by id and by navigation property, and
 * RingOrder sets its place among that config's CustomRings. Assignment settings are stored as
 * plain strings, not the enums App uses, and their defaults are set inline.
 */
namespace AppRequestPortal.Core.Models;

public class AppUpdateRing
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AppUpdateRingConfigId { get; set; } = string.Empty;
    public int RingOrder { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TargetType { get; set; } = "Group"; // AllUsers, AllDevices, Group, IncludeFilter, ExcludeFilter
    public int DelayDays { get; set; } = 0;
    public int AvailableAfterDays { get; set; } = 0;
    public string? AvailableAtTime { get; set; }
    public int? DeadlineAfterDays { get; set; }
    public string? DeadlineAtTime { get; set; }
    public string InstallBehavior { get; set; } = "System"; // System, User
    public string DeviceRestartBehavior { get; set; } = "BasedOnReturnCode";
    public string EndUserNotification { get; set; } = "ShowAll";
    public string DeliveryOptimizationPriority { get; set; } = "NotConfigured";
    public bool RestartGracePeriodEnabled { get; set; } = true;
    /// <summary>
    /// These match App's restart defaults: 1440 minutes is a 24-hour grace period and 240 minutes
    /// is a 4-hour snooze.
    /// </summary>
    public int RestartGracePeriodMinutes { get; set; } = 1440;
    public int RestartCountdownMinutes { get; set; } = 15;
    public bool AllowSnoozeRestart { get; set; } = true;
    public int SnoozeDurationMinutes { get; set; } = 240;
    public bool UseDeviceTimeZone { get; set; } = true;
    public string? FilterId { get; set; }
    public string? FilterName { get; set; }
    public string FilterType { get; set; } = "None"; // Include, Exclude

    // Navigation properties
    public AppUpdateRingConfig Config { get; set; } = null!;
    public ICollection<AppUpdateRingGroup> Groups { get; set; } = new List<AppUpdateRingGroup>();
}

/// <summary>
/// Join row that ties a ring, by AppUpdateRingId, to one Entra group id and its name. A ring lists
/// these rows in Groups.
/// </summary>
public class AppUpdateRingGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AppUpdateRingId { get; set; } = string.Empty;
    public string EntraGroupId { get; set; } = string.Empty;
    public string EntraGroupName { get; set; } = string.Empty;

    // Navigation properties
    public AppUpdateRing Ring { get; set; } = null!;
}
