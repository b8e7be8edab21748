namespace AppRequestPortal.Core.Entities;

/// <summary>
/// Requirements recorded for an Intune app.
/// </summary>
public class CatalogEntry
{
    public int Id { get; set; }
    public string IntuneAppId { get; set; } = string.Empty;
    public string? Displayname { get; set; }
    public int? RecommendedMinimumDiskGB { get; set; }
    public string? SupportedArchitectures { get; set; }
    public string? RequiredOS { get; set; }
}
