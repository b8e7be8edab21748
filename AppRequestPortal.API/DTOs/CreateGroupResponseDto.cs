namespace AppRequestPortal.API.DTOs;

/// <summary>
/// Response DTO for creating a new MS365 group.
/// </summary>
public record CreateGroupResponseDto
{
    public bool Success { get; init; }
    /// <summary>
    /// Id and DisplayName are nullable; check Success before relying on them.
    /// </summary>
    public string? Id { get; init; }
    public string? DisplayName { get; init; }
    public string? Message { get; init; }
}
