namespace AppRequestPortal.Core.Models;

/// <summary>
/// A ring of one deployment, copied from the app's ring config when the deployment is made.
/// </summary>
public class UpdateDeploymentRing : RingSettings
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UpdateDeploymentId { get; set; } = string.Empty;
    public int RingOrder { get; set; }
    public string RingName { get; set; } = string.Empty;
    public DeploymentRingStatus Status { get; set; }
    public DateTime? ScheduledStartDate { get; set; }
    public DateTime? ActualStartDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    /// <summary>
    /// The assignment of an AllDevices or AllUsers ring, which has no groups to hold it.
    /// </summary>
    public string? IntuneAssignmentId { get; set; }

    // Navigation properties
    public UpdateDeployment Deployment { get; set; } = null!;
    public ICollection<UpdateDeploymentRingGroup> Groups { get; set; } = new List<UpdateDeploymentRingGroup>();
}

public class UpdateDeploymentRingGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string DeploymentRingId { get; set; } = string.Empty;
    public string EntraGroupId { get; set; } = string.Empty;
    public string EntraGroupName { get; set; } = string.Empty;
    public string? IntuneAssignmentId { get; set; }

    // Navigation properties
    public UpdateDeploymentRing Ring { get; set; } = null!;
}
