namespace AppRequestPortal.Core.Models;

/// <summary>
/// The outcome of creating an Intune app assignment.
/// </summary>
public class CreateAssignmentResult
{
    public bool Success { get; set; }
    public string? AssignmentId { get; set; }
    public string? ErrorMessage { get; set; }
}
