namespace AppRequestPortal.Core.Models;

/// <summary>
/// A device managed by Intune, as shown when choosing a device for a request.
/// </summary>
public class ManagedDevice
{
    public string Id { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string? OperatingSystem { get; set; }
    public string? OsVersion { get; set; }
    public string? AzureADDeviceId { get; set; }
    public DateTime? LastSyncDateTime { get; set; }
}
