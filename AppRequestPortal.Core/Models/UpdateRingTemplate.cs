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
public class UpdateRingTemplateRing : RingSettings
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UpdateRingTemplateId { get; set; } = string.Empty;
    public int RingOrder { get; set; }
    public string Name { get; set; } = string.Empty;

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
