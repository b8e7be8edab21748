namespace AppRequestPortal.Core.Models;

/// <summary>
/// A user's Teams conversation with the bot, stored so notifications can be sent proactively.
/// </summary>
public class BotConversationReference
{
    public int Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public string ConversationId { get; set; } = string.Empty;
    public string ServiceUrl { get; set; } = string.Empty;
    public string ConversationReferenceJson { get; set; } = string.Empty;
    public DateTime InstalledDate { get; set; }
    public DateTime LastActivityDate { get; set; }
}
