namespace AppRequestPortal.Core.Models;

/// <summary>
/// One stage of a request's approval, made when its workflow starts and decided by the expected
/// approver (manager or linear stage) or any member of the group (pooled stage).
/// </summary>
public class RequestApproval
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string RequestId { get; set; } = string.Empty;
    public int StageOrder { get; set; }
    public ApprovalStageType StageType { get; set; }
    public ApprovalStatus Status { get; set; }
    public string? ExpectedApproverUserId { get; set; }
    public string? ExpectedApproverEmail { get; set; }
    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    public string? ApprovedByUserId { get; set; }
    public string? ApprovedByEmail { get; set; }
    public string? ApprovedByDisplayName { get; set; }
    public DateTime? DecisionDate { get; set; }
    public string? Comments { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    // Navigation properties
    public AppRequest Request { get; set; } = null!;
}
