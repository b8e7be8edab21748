namespace AppRequestPortal.Core.Models;

/// <summary>
/// The outcome of rolling an app back to a recorded version.
/// </summary>
public class RollbackResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? PreviousVersion { get; set; }
    public string? RestoredVersion { get; set; }
}
