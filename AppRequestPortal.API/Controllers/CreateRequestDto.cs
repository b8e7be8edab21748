/*
 * Carries one app request: a required app id plus optional device, justification and on-behalf-of
 * details.
 */
namespace AppRequestPortal.API.Controllers
{
    /// <summary>
    /// Omitted optional fields default to null, and HasAcknowledged defaults to false.
    /// </summary>
    public record CreateRequestDto(string AppId, string? DeviceId = null, string? DeviceName = null, string? Justification = null, 
    string? OnBehalfOfUserId = null, string? OnBehalfOfEmail = null, string? OnBehalfOfDisplayName = null, bool HasAcknowledged = false	
    );
}
