/*
 * Links a user, by id, email and name, to the TermsOfService version they accepted, along with the
 * client's IP address and user agent.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// One user's acceptance of one terms version.
/// </summary>
public class TermsAcceptance
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TermsOfServiceId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public string? UserDisplayName { get; set; }
    /// <summary>
    /// Set to the UTC time the object is built unless the caller sets it.
    /// </summary>
    public DateTime AcceptedDate { get; set; } = DateTime.UtcNow;
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }

    // Navigation properties
    public TermsOfService TermsOfService { get; set; } = null!;
}
