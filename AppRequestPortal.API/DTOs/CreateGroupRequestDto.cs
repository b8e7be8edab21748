using System.ComponentModel.DataAnnotations;

namespace AppRequestPortal.API.DTOs;

/// <summary>
/// Request DTO for creating a new MS365 group.
/// </summary>
public record CreateGroupRequestDto
{
    [Required]
    public required string DisplayName { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Unless set, the flags describe a security-enabled group without mail.
    /// </summary>
    public bool MailEnabled { get; init; } = false;
    public bool SecurityEnabled { get; init; } = true;
}
