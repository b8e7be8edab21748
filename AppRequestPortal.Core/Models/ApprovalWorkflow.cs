/*
 * Per-app approval setup, keyed by AppId. It defaults to the Pooled type with manager approval
 * off, and its ApprovalStage rows are held in Stages.
 */
namespace AppRequestPortal.Core.Models;

public class ApprovalWorkflow
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AppId { get; set; } = string.Empty;
    public ApprovalWorkflowType WorkflowType { get; set; } = ApprovalWorkflowType.Pooled;
    public bool RequireManagerApproval { get; set; } = false;
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }

    // Navigation properties
    public App App { get; set; } = null!;
    public ICollection<ApprovalStage> Stages { get; set; } = [];
}
