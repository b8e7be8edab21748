namespace AppRequestPortal.Core.Entities;

/// <summary>
/// One run of the package catalog sync; CompletedAt stays null while it runs.
/// </summary>
public class CatalogSyncLog
{
    public int Id { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int TotalPackages { get; set; }
    public int NewPackages { get; set; }
    public int UpdatedPackages { get; set; }
    public int DeactivatedPackages { get; set; }
    public int ErrorCount { get; set; }
    public string? TriggeredBy { get; set; }
}
