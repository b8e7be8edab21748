namespace AppRequestPortal.Core.Models;

/// <summary>
/// What is known of the requester when stage conditions are evaluated.
/// </summary>
public class RequesterInfo
{
    public string? Department { get; set; }
}
