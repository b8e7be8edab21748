namespace AppRequestPortal.Core.Models;

/// <summary>
/// A designated approver of one app.
/// </summary>
public class AppApprover
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AppId { get; set; } = string.Empty;

    // Navigation properties
    public App App { get; set; } = null!;
}
