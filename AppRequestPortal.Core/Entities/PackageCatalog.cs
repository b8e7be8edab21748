/*
 * A package record that joins identity synced from Intune, fields edited by hand, optional icon
 * bytes and per-package restart and notification defaults. ToResponse builds an anonymous object
 * for the API that carries HasIcon and IconContentType, so clients can tell whether an icon exists
 * without receiving the bytes.
 */
using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Entities;

/// <summary>
/// An Intune app in the helpdesk's package catalog, synced from Intune and annotated by hand.
/// </summary>
public class PackageCatalog
{
    public int Id { get; set; }
    public string IntunePackageId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? Version { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public bool IsFeatured { get; set; }
    public string? MinimumOS { get; set; }
    public string? Notes { get; set; }
    public string? DefaultDetectionDisplayName { get; set; }
    public bool IsActive { get; set; }
    public byte[]? Icon { get; set; }
    public string? IconContentType { get; set; }
    /// <summary>
    /// Computed from Icon, not stored; an empty byte array still gives true because only null
    /// counts as no icon.
    /// </summary>
    public bool HasIcon => Icon != null;
    public InstallBehavior InstallBehavior { get; set; }
    public DeviceRestartBehavior DeviceRestartBehavior { get; set; }
    public EndUserNotification EndUserNotification { get; set; }
    public bool AllowAvailableUninstall { get; set; } = true;
    public bool RestartGracePeriodEnabled { get; set; } = true;
    /// <summary>
    /// Durations here are in minutes: 1440 is 24 hours and the 240-minute snooze below is 4 hours.
    /// </summary>
    public int RestartGracePeriodMinutes { get; set; } = 1440;
    public int RestartCountdownMinutes { get; set; } = 15;
    public bool AllowSnoozeRestart { get; set; } = true;
    public int SnoozeDurationMinutes { get; set; } = 240;
    /// <summary>
    /// Set to the UTC time when the object is constructed; a row loaded from storage takes the
    /// stored value instead.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stays null until something sets it.
    /// </summary>
    public DateTime? LastSyncedAt { get; set; }

    /// <summary>
    /// The package as the API returns it: everything but the icon bytes.
    /// </summary>
    public object ToResponse() => new
    {
        Id, IntunePackageId, DisplayName, Manufacturer, Version, Category, Description, IsFeatured,
        MinimumOS, Notes, DefaultDetectionDisplayName, IsActive, HasIcon, IconContentType,
        InstallBehavior, DeviceRestartBehavior, EndUserNotification, AllowAvailableUninstall,
        RestartGracePeriodEnabled, RestartGracePeriodMinutes, RestartCountdownMinutes,
        AllowSnoozeRestart, SnoozeDurationMinutes, CreatedAt, LastSyncedAt
    };
}
