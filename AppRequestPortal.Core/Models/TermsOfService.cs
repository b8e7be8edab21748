/*
 * Holds one version of the terms: its text, its flags, and when and by whom it was created,
 * changed and published. Acceptances holds the TermsAcceptance rows that point to it by
 * TermsOfServiceId.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// A version of the portal's terms; at most one is active.
/// </summary>
public class TermsOfService
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Version { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ChangesSummary { get; set; }
    public bool IsActive { get; set; }
    public bool IsRequired { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    /// <summary>
    /// Nullable with no default, unlike CreatedDate, so it stays null until something sets it.
    /// </summary>
    public DateTime? PublishedDate { get; set; }

    // Navigation properties
    public ICollection<TermsAcceptance> Acceptances { get; set; } = [];
}
