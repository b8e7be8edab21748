using System.ComponentModel.DataAnnotations;

namespace AppRequestPortal.API.DTOs;

/// <summary>
/// DTO for category settings.
/// </summary>
public record CategorySettingDto
{
    /// <summary>
    /// [Required] also rejects an empty or whitespace-only name during model validation.
    /// </summary>
    [Required]
    public required string CategoryName { get; init; }
    public string? Color { get; init; }
    public string? Icon { get; init; }
}
