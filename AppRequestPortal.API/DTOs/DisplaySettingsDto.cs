/*
 * Holds display preferences as immutable init-only values, with currency formatting defaulting to
 * US dollars.
 */
using System.ComponentModel.DataAnnotations;

namespace AppRequestPortal.API.DTOs;

/// <summary>
/// DTO for display settings.
/// </summary>
public record DisplaySettingsDto
{
    public bool DarkModeEnabled { get; init; }
    public string? HeroAppId { get; init; }
    /// <summary>
    /// Without an initializer, this is zero when omitted.
    /// </summary>
    public int MaxFeaturedApps { get; init; }
    /// <summary>
    /// The default applies only when omitted; an explicit null overrides it.
    /// </summary>
    public string? CurrencyCode { get; init; } = "USD";
    public string? CurrencySymbol { get; init; } = "$";
}
