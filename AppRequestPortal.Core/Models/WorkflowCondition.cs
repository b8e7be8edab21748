namespace AppRequestPortal.Core.Models;

/// <summary>
/// A condition on an approval stage; the stage applies only when its conditions hold. Ids grow
/// in the order the conditions were added, which is the order they are chained in.
/// </summary>
public class WorkflowCondition
{
    public int Id { get; set; }
    public string StageId { get; set; } = string.Empty;
    public ConditionType Type { get; set; }
    public ConditionOperator Operator { get; set; }
    public string? Value { get; set; }
    public string? Value2 { get; set; }
    public LogicalOperator LogicalOperator { get; set; }

    // Navigation properties
    public ApprovalStage Stage { get; set; } = null!;
}
