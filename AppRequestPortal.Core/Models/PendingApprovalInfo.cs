namespace AppRequestPortal.Core.Models;

/// <summary>
/// The stage a request waits on, and who may decide it.
/// </summary>
public class PendingApprovalInfo
{
    public int CurrentStage { get; set; }
    public bool IsManagerApprovalStage { get; set; }
    public List<Interfaces.ApproverInfo> Approvers { get; set; } = new();
}
