/*
 * One step of an approval workflow. WorkflowId and Workflow tie it to its ApprovalWorkflow, and
 * StageOrder sets its place among that workflow's Stages.
 */
namespace AppRequestPortal.Core.Models;

public class ApprovalStage
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkflowId { get; set; } = string.Empty;
    public int StageOrder { get; set; }
    /// <summary>
    /// The approver may be a single user or a group. All five fields are nullable, and nothing here
    /// requires either one.
    /// </summary>
    public string? ApproverUserId { get; set; }
    public string? ApproverEmail { get; set; }
    public string? ApproverDisplayName { get; set; }
    public string? ApproverGroupId { get; set; }
    public string? ApproverGroupName { get; set; }
    public bool HasConditions { get; set; } = false;
    public string? ConditionDescription { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    // Navigation properties
    public ApprovalWorkflow Workflow { get; set; } = null!;
    public ICollection<WorkflowCondition> Conditions { get; set; } = [];
}
