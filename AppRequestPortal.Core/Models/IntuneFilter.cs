/*
 * Plain record of an Intune assignment filter: Id and DisplayName default to empty strings, and
 * the other fields may be null.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// An Intune assignment filter.
/// </summary>
public class IntuneFilter
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Platform { get; set; }
    public string? Rule { get; set; }
}
