namespace AppRequestPortal.Core.Models;

/// <summary>
/// An app's install state for one user or device, as Intune reports it.
/// </summary>
public class AppInstallStatusResult
{
    public string IntuneAppId { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? DeviceId { get; set; }
    public InstallStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
}
