namespace AppRequestPortal.Core.Models;

/// <summary>
/// The outcome of one approval decision.
/// </summary>
public class ApprovalResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public bool WorkflowComplete { get; set; }
    public RequestStatus? NewStatus { get; set; }
}
