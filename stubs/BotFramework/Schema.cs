// Stand-in for the Bot Framework SDK's activity schema (Microsoft.Bot.Schema): the types and
// members the portal's bot and Teams notifications use, in the Bot Connector's JSON shape.
using System.Text.Json.Serialization;

namespace Microsoft.Bot.Schema;

/// <summary>
/// Plain data classes that the Bot Connector JSON maps onto; the interfaces are views of the one
/// Activity class.
/// </summary>
public interface IActivity
{
    string Type { get; set; }
    string? Id { get; set; }
    ChannelAccount From { get; set; }
    ChannelAccount Recipient { get; set; }
    ConversationAccount Conversation { get; set; }
    string? ServiceUrl { get; set; }
    string? ChannelId { get; set; }
}

public interface IMessageActivity : IActivity
{
    string? Text { get; set; }
    IList<Attachment> Attachments { get; set; }
}

public interface IConversationUpdateActivity : IActivity
{
    IList<ChannelAccount>? MembersAdded { get; set; }
}

public interface IInstallationUpdateActivity : IActivity
{
    string? Action { get; set; }
}

/// <summary>
/// One activity of a conversation, as the Bot Connector exchanges it.
/// </summary>
public class Activity : IMessageActivity, IConversationUpdateActivity, IInstallationUpdateActivity
{
    /// <summary>
    /// The SDK's Activity starts with Type, From, Recipient, Conversation and Attachments null;
    /// here a new Activity is a message with empty accounts and an empty attachment list.
    /// </summary>
    public string Type { get; set; } = "message";
    public string? Id { get; set; }
    public ChannelAccount From { get; set; } = new();
    public ChannelAccount Recipient { get; set; } = new();
    public ConversationAccount Conversation { get; set; } = new();
    public string? ServiceUrl { get; set; }
    public string? ChannelId { get; set; }
    public string? Text { get; set; }
    public IList<Attachment> Attachments { get; set; } = new List<Attachment>();
    public IList<ChannelAccount>? MembersAdded { get; set; }
    public string? Action { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Value { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ValueType { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; set; }

    /// <summary>
    /// Where this activity came from, so the bot can write into the same conversation later.
    /// </summary>
    public ConversationReference GetConversationReference() => new()
    {
        ActivityId = Id,
        User = From,
        Bot = Recipient,
        Conversation = Conversation,
        ChannelId = ChannelId,
        ServiceUrl = ServiceUrl
    };
}

public class ChannelAccount
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? AadObjectId { get; set; }
}

public class ConversationAccount
{
    public string Id { get; set; } = string.Empty;
    public bool? IsGroup { get; set; }
    public string? TenantId { get; set; }
}

public class ConversationReference
{
    public string? ActivityId { get; set; }
    public ChannelAccount? User { get; set; }
    public ChannelAccount? Bot { get; set; }
    public ConversationAccount? Conversation { get; set; }
    public string? ChannelId { get; set; }
    public string? ServiceUrl { get; set; }
}

public class ConversationParameters
{
    public bool? IsGroup { get; set; }
    public ChannelAccount? Bot { get; set; }
    public IList<ChannelAccount>? Members { get; set; }
    public string? TenantId { get; set; }
}

public class Attachment
{
    public string? ContentType { get; set; }
    public object? Content { get; set; }
}

public class ResourceResponse
{
    public string? Id { get; set; }
}

/// <summary>
/// The Bot Connector answered with an error status.
/// </summary>
public class ErrorResponseException : Exception
{
    public ErrorResponseException(string message, HttpResponseMessage response) : base(message) => Response = response;

    public HttpResponseMessage? Response { get; }
}
