/*
 * Data shapes the API sends and receives for an app's approval workflow. A workflow holds an
 * ordered list of stages, and each stage may carry conditions. Create and update requests have the
 * same fields, while Id and AppId appear only on the returned workflow.
 */
namespace AppRequestPortal.API.Controllers;

/// <summary>
/// An app's approval workflow; the workflow type and condition enums travel as their names.
/// </summary>
public class ApprovalWorkflowDto
{
    public string? Id { get; set; }
    public string AppId { get; set; } = string.Empty;
    public bool RequireManagerApproval { get; set; }
    /// <summary>
    /// Defaults to "Pooled" when the caller leaves it out; the create request uses the same
    /// default.
    /// </summary>
    public string WorkflowType { get; set; } = "Pooled";
    public List<ApprovalStageDto> Stages { get; set; } = new();
}

public class ApprovalStageDto
{
    public string? Id { get; set; }
    public int StageOrder { get; set; }
    public string? ApproverUserId { get; set; }
    public string? ApproverEmail { get; set; }
    public string? ApproverDisplayName { get; set; }
    public string? ApproverGroupId { get; set; }
    public string? ApproverGroupName { get; set; }
    /// <summary>
    /// HasConditions and Conditions are set independently, and nothing in these classes keeps them
    /// consistent.
    /// </summary>
    public bool HasConditions { get; set; }
    public string? ConditionDescription { get; set; }
    public List<WorkflowConditionDto>? Conditions { get; set; }
}

public class WorkflowConditionDto
{
    public int? Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? Value2 { get; set; }
    /// <summary>
    /// Defaults to "And" when the condition omits it.
    /// </summary>
    public string LogicalOperator { get; set; } = "And";
}

public class CreateApprovalWorkflowRequest
{
    public bool RequireManagerApproval { get; set; }
    public string WorkflowType { get; set; } = "Pooled";
    public List<ApprovalStageDto> Stages { get; set; } = new();
}

/// <summary>
/// Takes every field of the create request and adds none, so an update body has the same shape as a
/// create body.
/// </summary>
public class UpdateApprovalWorkflowRequest : CreateApprovalWorkflowRequest
{
}
