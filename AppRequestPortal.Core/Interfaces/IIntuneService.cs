/*
 * Declares the asynchronous operations the portal uses to read apps, user devices, filters and
 * install status from Intune, and to create or delete app assignments and apps. Every member
 * returns a Task, so callers must await each call.
 */
using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

public interface IIntuneService
{
    Task<IEnumerable<App>> GetAllAppsAsync();
    Task<App?> GetAppByIdAsync(string intuneAppId);
    Task<IntuneAppSyncResult> SyncAppsFromIntuneAsync(bool forceFullSync = false);
    Task<IEnumerable<string>> GetUserDevicesAsync(string userId);
    /// <summary>
    /// The error comes back as the second tuple element, so a caller can check the device list and
    /// any failure message from a single call.
    /// </summary>
    Task<(IEnumerable<ManagedDevice> Devices, string? Error)> GetUserDevicesWithDetailsAsync(string userId);
    Task<CreateAssignmentResult> CreateAppAssignmentAsync(string intuneAppId, string groupId, AssignmentType assignmentType, App? appSettings = null);
    /// <summary>
    /// A ring assignment targets the given Entra group (none for an all-users or all-devices ring)
    /// and takes effect from startDate.
    /// </summary>
    Task<CreateAssignmentResult> CreateRingAssignmentAsync(
        string intuneAppId,
        UpdateDeploymentRing ring,
        string? entraGroupId,
        string? entraGroupName,
        DateTime startDate);
    Task<bool> DeleteAppAssignmentAsync(string intuneAppId, string assignmentId);
    Task<bool> DeleteMobileAppAsync(string intuneAppId);
    Task<IEnumerable<IntuneFilter>> GetFiltersAsync(string? platform = null);
    Task SetFeaturedAsync(string intuneAppId, bool isFeatured);
    Task<int> GetManagedDeviceCountAsync();
    Task<AppInstallStatusResult> GetAppInstallStatusAsync(string intuneAppId, string? userId, string? deviceId);
    /// <summary>
    /// Each tuple names one app plus an optional user and device, so many status checks go out in
    /// one call.
    /// </summary>
    Task<IEnumerable<AppInstallStatusResult>> GetAppInstallStatusBatchAsync(
        IEnumerable<(string IntuneAppId, string? UserId, string? DeviceId)> requests);
}
