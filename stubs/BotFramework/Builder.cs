// Stand-in for the Bot Framework SDK's bot builder (Microsoft.Bot.Builder and its Teams and
// ASP.NET Core integration): turn contexts, the activity handler's dispatch, and the adapter that
// reads posted activities, runs the bot and sends its replies to the activity's service URL.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Extensions.Logging;

namespace Microsoft.Bot.Builder
{
    public interface IBot
    {
        Task OnTurnAsync(ITurnContext turnContext, CancellationToken cancellationToken = default);
    }

    public delegate Task BotCallbackHandler(ITurnContext turnContext, CancellationToken cancellationToken);

    /// <summary>
    /// Services a turn hands to the code it runs, by type.
    /// </summary>
    public class TurnContextStateCollection : Dictionary<string, object>
    {
        public T Get<T>() where T : class => TryGetValue(typeof(T).FullName!, out var value) ? (T)value : null!;

        public void Add<T>(T value) where T : class => this[typeof(T).FullName!] = value;
    }

    public interface ITurnContext
    {
        Activity Activity { get; }
        TurnContextStateCollection TurnState { get; }
        Task<ResourceResponse> SendActivityAsync(IActivity activity, CancellationToken cancellationToken = default);
    }

    public interface ITurnContext<out T> : ITurnContext where T : IActivity
    {
        new T Activity { get; }
    }

    /// <summary>
    /// One turn: the incoming activity, and replies sent into its conversation.
    /// </summary>
    public class TurnContext : ITurnContext<IMessageActivity>, ITurnContext<IConversationUpdateActivity>, ITurnContext<IInstallationUpdateActivity>
    {
        public TurnContext(Activity activity, IConnectorClient connector)
        {
            Activity = activity;
            TurnState.Add(connector);
        }

        public Activity Activity { get; }
        public TurnContextStateCollection TurnState { get; } = new();
        IMessageActivity ITurnContext<IMessageActivity>.Activity => Activity;
        IConversationUpdateActivity ITurnContext<IConversationUpdateActivity>.Activity => Activity;
        IInstallationUpdateActivity ITurnContext<IInstallationUpdateActivity>.Activity => Activity;

        /// <summary>
        /// Sends into this turn's conversation, from the bot to the user.
        /// </summary>
        public Task<ResourceResponse> SendActivityAsync(IActivity activity, CancellationToken cancellationToken = default)
        {
            var reply = (Activity)activity;
            reply.From = Activity.Recipient;
            reply.Recipient = Activity.From;
            reply.Conversation = Activity.Conversation;
            reply.ServiceUrl = Activity.ServiceUrl;
            reply.ChannelId = Activity.ChannelId;
            return TurnState.Get<IConnectorClient>().Conversations.SendToConversationAsync(Activity.Conversation.Id, reply, cancellationToken);
        }
    }

    public static class TurnContextExtensions
    {
        /// <summary>
        /// This stub sends trace activities to the channel like any other activity, whereas the
        /// SDK's adapters send them only on the emulator channel and drop them elsewhere.
        /// </summary>
        public static Task<ResourceResponse> TraceActivityAsync(this ITurnContext turnContext, string name, object? value = null,
            string? valueType = null, string? label = null, CancellationToken cancellationToken = default) =>
            turnContext.SendActivityAsync(new Activity { Type = "trace", Name = name, Value = value, ValueType = valueType, Label = label }, cancellationToken);
    }

    public static class MessageFactory
    {
        public static IMessageActivity Text(string text) => new Activity { Type = "message", Text = text };

        public static IMessageActivity Attachment(Attachment attachment) => new Activity { Type = "message", Attachments = new List<Attachment> { attachment } };
    }

    /// <summary>
    /// Runs turns; an exception a turn throws goes to OnTurnError when that is set.
    /// </summary>
    public abstract class BotAdapter
    {
        public Func<ITurnContext, Exception, Task>? OnTurnError { get; set; }

        protected abstract IConnectorClient CreateConnector(string serviceUrl);

        /// <summary>
        /// Runs the callback in a conversation the bot already has, as when it writes first.
        /// </summary>
        public virtual Task ContinueConversationAsync(string botId, ConversationReference reference, BotCallbackHandler callback, CancellationToken cancellationToken)
        {
            var activity = new Activity
            {
                Type = "event",
                Name = "ContinueConversation",
                From = reference.User ?? new(),
                Recipient = reference.Bot ?? new() { Id = botId },
                Conversation = reference.Conversation ?? new(),
                ChannelId = reference.ChannelId,
                ServiceUrl = reference.ServiceUrl
            };
            return RunPipelineAsync(new TurnContext(activity, CreateConnector(activity.ServiceUrl!)), callback, cancellationToken);
        }

        /// <summary>
        /// Creates a conversation with the parameters' members, then runs the callback in it.
        /// </summary>
        public virtual async Task CreateConversationAsync(string botAppId, string channelId, string serviceUrl, string? audience,
            ConversationParameters conversationParameters, BotCallbackHandler callback, CancellationToken cancellationToken)
        {
            var connector = (ConnectorClient)CreateConnector(serviceUrl);
            var created = await connector.CreateConversationAsync(conversationParameters, cancellationToken);
            var activity = new Activity
            {
                Type = "event",
                Name = "CreateConversation",
                From = conversationParameters.Members?.FirstOrDefault() ?? new(),
                Recipient = conversationParameters.Bot ?? new() { Id = botAppId },
                Conversation = new ConversationAccount { Id = created.Id!, IsGroup = conversationParameters.IsGroup, TenantId = conversationParameters.TenantId },
                ChannelId = channelId,
                ServiceUrl = serviceUrl
            };
            await RunPipelineAsync(new TurnContext(activity, connector), callback, cancellationToken);
        }

        protected async Task RunPipelineAsync(ITurnContext turnContext, BotCallbackHandler callback, CancellationToken cancellationToken)
        {
            try
            {
                await callback(turnContext, cancellationToken);
            }
            catch (Exception ex) when (OnTurnError != null)
            {
                await OnTurnError(turnContext, ex);
            }
        }
    }

    /// <summary>
    /// Sends each activity type to its handler method.
    /// </summary>
    public class ActivityHandler : IBot
    {
        public virtual Task OnTurnAsync(ITurnContext turnContext, CancellationToken cancellationToken = default)
        {
            var context = (TurnContext)turnContext;
            // Only these three types reach a handler, and any other type, such as invoke or event,
            // just completes. The SDK's ActivityHandler has handlers for those types and splits
            // conversation and installation updates into members-added and add/remove calls, which
            // these empty virtual methods do not.
            return turnContext.Activity.Type switch
            {
                "message" => OnMessageActivityAsync(context, cancellationToken),
                "conversationUpdate" => OnConversationUpdateActivityAsync(context, cancellationToken),
                "installationUpdate" => OnInstallationUpdateActivityAsync(context, cancellationToken),
                _ => Task.CompletedTask
            };
        }

        protected virtual Task OnMessageActivityAsync(ITurnContext<IMessageActivity> turnContext, CancellationToken cancellationToken) => Task.CompletedTask;

        protected virtual Task OnConversationUpdateActivityAsync(ITurnContext<IConversationUpdateActivity> turnContext, CancellationToken cancellationToken) => Task.CompletedTask;

        protected virtual Task OnInstallationUpdateActivityAsync(ITurnContext<IInstallationUpdateActivity> turnContext, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

namespace Microsoft.Bot.Builder.Teams
{
    /// <summary>
    /// Empty in this stub. The SDK's TeamsActivityHandler adds Teams-specific dispatch for invokes
    /// and Teams channel and team events on top of ActivityHandler.
    /// </summary>
    public class TeamsActivityHandler : ActivityHandler
    {
    }
}

namespace Microsoft.Bot.Builder.Integration.AspNet.Core
{
    public interface IBotFrameworkHttpAdapter
    {
        Task ProcessAsync(HttpRequest httpRequest, HttpResponse httpResponse, IBot bot, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Takes activities posted to the bot's endpoint and runs the bot on each.
    /// </summary>
    public class CloudAdapter : BotAdapter, IBotFrameworkHttpAdapter
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly BotFrameworkAuthentication _auth;

        /// <summary>
        /// The logger argument is ignored here.
        /// </summary>
        public CloudAdapter(BotFrameworkAuthentication auth, ILogger logger)
        {
            _auth = auth;
        }

        protected override IConnectorClient CreateConnector(string serviceUrl) => new ConnectorClient(_auth.CreateHttpClient(), serviceUrl);

        public async Task ProcessAsync(HttpRequest httpRequest, HttpResponse httpResponse, IBot bot, CancellationToken cancellationToken = default)
        {
            // The Authorization header is never checked in this stub, unlike the SDK's
            // CloudAdapter, which authenticates each request through BotFrameworkAuthentication
            // and answers 401 when that fails.
            var activity = await JsonSerializer.DeserializeAsync<Activity>(httpRequest.Body, Json, cancellationToken);
            if (activity?.ServiceUrl == null)
            {
                httpResponse.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            await RunPipelineAsync(new TurnContext(activity, CreateConnector(activity.ServiceUrl)), bot.OnTurnAsync, cancellationToken);
            httpResponse.StatusCode = StatusCodes.Status200OK;
        }
    }
}
