// Stand-in for the Bot Framework SDK's connector client (Microsoft.Bot.Connector): posts
// activities and new conversations to the Bot Connector REST API at a conversation's service URL.
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Bot.Schema;

namespace Microsoft.Bot.Connector
{
    public interface IConnectorClient
    {
        IConversations Conversations { get; }
    }

    public interface IConversations
    {
        Task<ResourceResponse> SendToConversationAsync(string conversationId, Activity activity, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// The Bot Connector API under one service URL.
    /// </summary>
    public class ConnectorClient : IConnectorClient, IConversations
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly HttpClient _http;
        private readonly string _serviceUrl;

        public ConnectorClient(HttpClient http, string serviceUrl)
        {
            _http = http;
            _serviceUrl = serviceUrl.TrimEnd('/');
        }

        public IConversations Conversations => this;

        public Task<ResourceResponse> SendToConversationAsync(string conversationId, Activity activity, CancellationToken cancellationToken = default) =>
            PostAsync<ResourceResponse>($"v3/conversations/{Uri.EscapeDataString(conversationId)}/activities", activity, cancellationToken);

        public Task<ResourceResponse> CreateConversationAsync(ConversationParameters parameters, CancellationToken cancellationToken = default) =>
            PostAsync<ResourceResponse>("v3/conversations", parameters, cancellationToken);

        private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
        {
            using var response = await _http.PostAsJsonAsync($"{_serviceUrl}/{path}", body, Json, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new ErrorResponseException($"Operation returned an invalid status code '{response.StatusCode}'", response);
            }
            return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
        }
    }
}

namespace Microsoft.Bot.Connector.Authentication
{
    /// <summary>
    /// How the adapter authenticates with the Bot Connector.
    /// </summary>
    public abstract class BotFrameworkAuthentication
    {
        public abstract HttpClient CreateHttpClient();
    }

    /// <summary>
    /// Authentication from configuration. This stand-in sends no credentials: the Bot Connector it
    /// talks to here is the cloud stand-in.
    /// </summary>
    public class ConfigurationBotFrameworkAuthentication : BotFrameworkAuthentication
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public ConfigurationBotFrameworkAuthentication(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

        public override HttpClient CreateHttpClient() => _httpClientFactory.CreateClient();
    }
}
