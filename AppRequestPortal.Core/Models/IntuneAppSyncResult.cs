namespace AppRequestPortal.Core.Models;

/// <summary>
/// The outcome of a sync of the catalog from Intune.
/// </summary>
public class IntuneAppSyncResult
{
    public List<App> SyncedApps { get; set; } = new();
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Removed { get; set; }
    public bool IsFullSync { get; set; }
}
