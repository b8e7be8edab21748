/*
 * Sends Teams adaptive-card notifications for app request events by posting each card to a
 * recipient's Teams conversation through the bot adapter. Each public method first reads portal
 * settings and returns when the bot or that event's switch is off, then builds a card with
 * BuildAdaptiveCard and hands it to SendProactiveCardAsync for each recipient. Approval notices
 * first expand pooled approver groups into user IDs through Microsoft Graph.
 * SendProactiveCardAsync reuses a conversation reference saved in the database when one exists,
 * and otherwise calls CreateConversationAndSendAsync, which opens a new one-to-one conversation
 * and saves its reference for later sends. Send failures are logged and reported as false instead
 * of thrown.
 */
using Microsoft.Bot.Builder;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using System.Net;
using System.Text.Json;

namespace AppRequestPortal.Infrastructure.Services;

public class TeamsBotService : ITeamsNotificationService
{
    /// <summary>
    /// Holds the BotConversationReferences table; a saved reference for a user lets later cards
    /// reach that user without creating a new conversation.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly IPortalSettingsService _settingsService;
    private readonly ILogger<TeamsBotService> _logger;
    private readonly IConfiguration _configuration;
    private readonly GraphServiceClient _graphClient;
    /// <summary>
    /// Every card is delivered through this adapter, either into a stored conversation or into one
    /// it creates.
    /// </summary>
    private readonly BotAdapter _botAdapter;

    public TeamsBotService(
        AppDbContext dbContext,
        IPortalSettingsService settingsService,
        ILogger<TeamsBotService> logger,
        IConfiguration configuration,
        GraphServiceClient graphClient,
        BotAdapter botAdapter)
    {
        _dbContext = dbContext;
        _settingsService = settingsService;
        _logger = logger;
        _configuration = configuration;
        _graphClient = graphClient;
        _botAdapter = botAdapter;
    }

    public async Task SendApprovalRequiredAsync(Core.Models.AppRequest request, IEnumerable<ApproverInfo> approvers)
    {
        var settings = await _settingsService.GetSettingsAsync();
        // Both the master bot switch and this event's switch must be on; otherwise nothing is sent
        // and no Graph or database work is done.
        if (!settings.TeamsBotEnabled || !settings.TeamsBotNotifyOnApprovalRequired)
            return;

        var portalUrl = settings.EmailPortalUrl ?? "https://localhost";

        // Expand approver groups into individual user IDs
        var userIds = await ExpandApproverUserIdsAsync(approvers);
        // An empty list results from no approvers, approvers with neither a usable group nor a
        // user ID, or groups whose lookup failed or held no user members.
        if (!userIds.Any())
        {
            _logger.LogWarning("No approver user IDs found for request {RequestId}", request.Id);
            return;
        }

        _logger.LogInformation("Sending Teams bot approval notification to {Count} approvers for request {RequestId}", userIds.Count, request.Id);

        var onBehalfOf = !string.IsNullOrEmpty(request.RequestedOnBehalfOfEmail)
            ? $" (on behalf of {request.RequestedOnBehalfOfEmail})"
            : "";

        // One card object is built and reused for every approver, so all approvers see identical
        // content.
        var card = BuildAdaptiveCard(
            title: "Approval Required",
            subtitle: request.App?.DisplayName ?? "App Request",
            themeColor: "warning",
            facts: new Dictionary<string, string>
            {
                ["Requestor"] = $"{request.UserDisplayName ?? request.UserEmail}{onBehalfOf}",
                ["App"] = request.App?.DisplayName ?? "Unknown",
                ["Publisher"] = request.App?.Publisher ?? "N/A",
                ["Submitted"] = request.RequestedDate.ToString("MMM dd, yyyy HH:mm"),
                ["Justification"] = request.Justification ?? "None provided"
            },
            actionUrl: $"{portalUrl}/admin?tab=requests",
            actionText: "Review Request");

        // Sends are awaited one at a time; a failure for one approver is caught and logged inside
        // SendProactiveCardAsync and does not stop the rest.
        foreach (var userId in userIds)
        {
            await SendProactiveCardAsync(userId, card);
        }
    }

    public async Task SendRequestApprovedAsync(Core.Models.AppRequest request)
    {
        var settings = await _settingsService.GetSettingsAsync();
        if (!settings.TeamsBotEnabled || !settings.TeamsBotNotifyOnApproved)
            return;

        // The person the app was requested on behalf of takes precedence over the submitter, so
        // only that person receives the result notice; the rejected and installed notices use the
        // same rule.
        var recipientUserId = request.RequestedOnBehalfOfUserId ?? request.UserId;
        if (string.IsNullOrEmpty(recipientUserId))
            return;

        var portalUrl = settings.EmailPortalUrl ?? "https://localhost";

        // A missing reviewer shows as System and a missing review date as N/A, so these facts are
        // never dropped from the card.
        var card = BuildAdaptiveCard(
            title: "Request Approved",
            subtitle: request.App?.DisplayName ?? "App",
            themeColor: "good",
            facts: new Dictionary<string, string>
            {
                ["App"] = request.App?.DisplayName ?? "Unknown",
                ["Approved By"] = request.ReviewedBy ?? "System",
                ["Approved On"] = request.ReviewedDate?.ToString("MMM dd, yyyy HH:mm") ?? "N/A"
            },
            actionUrl: $"{portalUrl}/my-requests",
            actionText: "View Requests");

        await SendProactiveCardAsync(recipientUserId, card);
    }

    public async Task SendRequestRejectedAsync(Core.Models.AppRequest request)
    {
        var settings = await _settingsService.GetSettingsAsync();
        if (!settings.TeamsBotEnabled || !settings.TeamsBotNotifyOnRejected)
            return;

        var recipientUserId = request.RequestedOnBehalfOfUserId ?? request.UserId;
        if (string.IsNullOrEmpty(recipientUserId))
            return;

        var portalUrl = settings.EmailPortalUrl ?? "https://localhost";
        // The explicit rejection reason wins, review comments are the fallback, then a fixed text,
        // so the Reason fact always appears.
        var rejectionReason = request.RejectedReason ?? request.ReviewComments ?? "No reason provided";

        var card = BuildAdaptiveCard(
            title: "Request Rejected",
            subtitle: request.App?.DisplayName ?? "App",
            themeColor: "attention",
            facts: new Dictionary<string, string>
            {
                ["App"] = request.App?.DisplayName ?? "Unknown",
                ["Rejected By"] = request.ReviewedBy ?? "System",
                ["Reason"] = rejectionReason
            },
            actionUrl: $"{portalUrl}/my-requests",
            actionText: "View Requests");

        await SendProactiveCardAsync(recipientUserId, card);
    }

    public async Task SendAppInstalledAsync(Core.Models.AppRequest request)
    {
        var settings = await _settingsService.GetSettingsAsync();
        if (!settings.TeamsBotEnabled || !settings.TeamsBotNotifyOnInstalled)
            return;

        var recipientUserId = request.RequestedOnBehalfOfUserId ?? request.UserId;
        if (string.IsNullOrEmpty(recipientUserId))
            return;

        var portalUrl = settings.EmailPortalUrl ?? "https://localhost";

        // The Installed fact is the current UTC time when this runs, not a time stored on the
        // request.
        var card = BuildAdaptiveCard(
            title: "App Installed",
            subtitle: request.App?.DisplayName ?? "App",
            themeColor: "good",
            facts: new Dictionary<string, string>
            {
                ["App"] = request.App?.DisplayName ?? "Unknown",
                ["Publisher"] = request.App?.Publisher ?? "N/A",
                ["Installed"] = $"{DateTime.UtcNow:MMM dd, yyyy HH:mm} UTC"
            },
            actionUrl: $"{portalUrl}/my-requests",
            actionText: "View Requests");

        await SendProactiveCardAsync(recipientUserId, card);
    }

    public async Task SendAppPublishedAsync(Core.Models.PackagingJob job, string creatorUserId)
    {
        var settings = await _settingsService.GetSettingsAsync();
        if (!settings.TeamsBotEnabled || !settings.TeamsBotNotifyOnAppPublished)
            return;

        // The recipient is the creator ID passed in, not anyone taken from the job.
        if (string.IsNullOrEmpty(creatorUserId))
            return;

        var portalUrl = settings.EmailPortalUrl ?? "https://localhost";

        // WingetPackageId has no fallback, so when it is empty BuildAdaptiveCard drops that row
        // instead of showing N/A.
        var card = BuildAdaptiveCard(
            title: "App Published to Intune",
            subtitle: job.PackageName,
            themeColor: "good",
            facts: new Dictionary<string, string>
            {
                ["Package"] = job.PackageName,
                ["Version"] = job.PackageVersion ?? "N/A",
                ["Publisher"] = job.Publisher ?? "N/A",
                ["Winget Package"] = job.WingetPackageId,
                ["Intune App ID"] = job.IntuneAppId ?? "N/A"
            },
            actionUrl: $"{portalUrl}/admin",
            actionText: "View in Admin Dashboard");

        await SendProactiveCardAsync(creatorUserId, card);
    }

    public async Task<bool> SendTestNotificationAsync(string userId)
    {
        // The settings checks are skipped here, so the test works even while the bot is disabled;
        // no URL is passed, so the card has no button.
        var card = BuildAdaptiveCard(
            title: "Test Notification",
            subtitle: "App Request Portal",
            themeColor: "accent",
            facts: new Dictionary<string, string>
            {
                ["Status"] = "Teams bot integration is working!",
                ["Time"] = $"{DateTime.UtcNow:MMM dd, yyyy HH:mm:ss} UTC"
            });

        return await SendProactiveCardAsync(userId, card);
    }

    #region Private Helpers

    /// <summary>
    /// Expands pooled approver groups into individual user IDs via Graph API.
    /// </summary>
    private async Task<List<string>> ExpandApproverUserIdsAsync(IEnumerable<ApproverInfo> approvers)
    {
        var userIds = new List<string>();

        foreach (var approver in approvers)
        {
            // Pooled entries with a group ID are expanded; every other entry, including a pooled
            // one without a group ID, contributes its own user ID if it has one.
            if (approver.IsPooled && !string.IsNullOrEmpty(approver.GroupId))
            {
                try
                {
                    var members = await _graphClient.Groups[approver.GroupId].Members
                        .GetAsync(config =>
                        {
                            // Only member IDs are requested, up to 999 in this call.
                            config.QueryParameters.Select = new[] { "id" };
                            config.QueryParameters.Top = 999;
                        });

                    if (members?.Value != null)
                    {
                        foreach (var member in members.Value)
                        {
                            // Groups can contain non-user members such as devices or other groups;
                            // only user entries are kept, and nested groups are not expanded.
                            if (member.OdataType == "#microsoft.graph.user" && !string.IsNullOrEmpty(member.Id))
                            {
                                userIds.Add(member.Id);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing group is logged and skipped so the remaining approvers are still
                    // processed.
                    _logger.LogWarning(ex, "Failed to expand group {GroupId} for Teams bot", approver.GroupId);
                }
            }
            else if (!string.IsNullOrEmpty(approver.UserId))
            {
                userIds.Add(approver.UserId);
            }
        }

        // A user listed directly and also found in a pooled group appears once, so they get one
        // card, not two.
        return userIds.Distinct().ToList();
    }

    /// <summary>
    /// Creates an adaptive card from a facts dictionary.
    /// </summary>
    private static object BuildAdaptiveCard(
        string title,
        string subtitle,
        string themeColor,
        Dictionary<string, string> facts,
        string? actionUrl = null,
        string? actionText = null)
    {
        // Build fact items for the card body
        var factItems = facts
            .Where(f => !string.IsNullOrEmpty(f.Value))
            .Select(f => new { title = f.Key, value = f.Value })
            .ToArray();

        // The filter above removes facts with null or empty values, so optional fields vanish from
        // the card rather than showing blank rows.
        var body = new List<object>
        {
            // Header with colored accent
            new
            {
                // Only attention, warning and good pass through as text colors; any other theme,
                // such as the test card's accent, becomes default.
                type = "TextBlock",
                size = "Medium",
                weight = "Bolder",
                text = title,
                wrap = true,
                color = themeColor == "attention" ? "attention" :
                        themeColor == "warning" ? "warning" :
                        themeColor == "good" ? "good" : "default"
            },
            // Subtitle / app name
            new
            {
                type = "TextBlock",
                text = subtitle,
                isSubtle = true,
                wrap = true
            },
            // Fact set
            new
            {
                type = "FactSet",
                facts = factItems
            }
        };

        var actions = new List<object>();
        // A button is added only when both URL and text are non-empty; otherwise actions is set to
        // null in the returned card.
        if (!string.IsNullOrEmpty(actionUrl) && !string.IsNullOrEmpty(actionText))
        {
            actions.Add(new
            {
                type = "Action.OpenUrl",
                title = actionText,
                url = actionUrl
            });
        }

        // The anonymous object's property names become the card's JSON keys when the attachment
        // content is serialized, so renaming a property changes the card.
        return new
        {
            type = "AdaptiveCard",
            body,
            actions = actions.Count > 0 ? actions : null,
            version = "1.4",
            @schema = "http://adaptivecards.io/schemas/adaptive-card.json",
            msteams = new { width = "Full" }
        };
    }

    /// <summary>
    /// Sends a proactive notification to a user via their Teams conversation.
    /// </summary>
    private async Task<bool> SendProactiveCardAsync(string userId, object adaptiveCard)
    {
        try
        {
            // A missing ClientId gives an empty app ID, which is then passed to the adapter and,
            // for new conversations, used in the bot account ID.
            var botAppId = _configuration["AzureAd:ClientId"] ?? string.Empty;

            var cardAttachment = new Attachment
            {
                ContentType = "application/vnd.microsoft.card.adaptive",
                Content = adaptiveCard
            };

            // Look up conversation reference from database
            var convRef = await _dbContext.BotConversationReferences
                .FirstOrDefaultAsync(r => r.UserId == userId);

            // Users with no stored reference go to the create-conversation path, whose result is
            // returned directly.
            if (convRef == null)
            {
                _logger.LogInformation("No conversation reference for user {UserId}, creating conversation proactively", userId);
                return await CreateConversationAndSendAsync(userId, botAppId, cardAttachment);
            }

            // Stored JSON that is the literal null yields null and is handled below; malformed
            // JSON throws and ends in the general catch, returning false.
            var conversationReference = JsonSerializer.Deserialize<ConversationReference>(convRef.ConversationReferenceJson);

            if (conversationReference == null)
            {
                _logger.LogWarning("Failed to deserialize conversation reference for user {UserId}", userId);
                return false;
            }

            // Use ContinueConversationAsync to send a proactive message.
            bool messageSent = false;
            // messageSent is set only after SendActivityAsync returns, so if the send throws and
            // the adapter handles it without rethrowing, the flag stays false.
            await _botAdapter.ContinueConversationAsync(botAppId, conversationReference, async (turnContext, cancellationToken) =>
            {
                await turnContext.SendActivityAsync(MessageFactory.Attachment(cardAttachment), cancellationToken);
                messageSent = true;
            }, CancellationToken.None);

            if (!messageSent)
            {
                _logger.LogWarning("Teams notification to user {UserId} was not delivered (OnTurnError handled the exception — likely Forbidden)", userId);
                return false;
            }

            // Update last activity
            convRef.LastActivityDate = DateTime.UtcNow;
            // The last-activity stamp is written only after a confirmed send.
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Sent Teams bot notification to user {UserId}", userId);
            return true;
        }
        catch (ErrorResponseException ex) when (ex.Response?.StatusCode == HttpStatusCode.Forbidden)
        {
            // 403 Forbidden — user doesn't have a Teams license or bot isn't authorized.
            // Do NOT log the full exception to avoid massive stack trace spam.
            _logger.LogWarning("Cannot send Teams notification to user {UserId} — Forbidden (user may not have a Teams license or bot is not authorized)", userId);
            return false;
        }
        catch (Exception ex)
        {
            // Any other error, including an ErrorResponseException with a status other than
            // Forbidden, is logged with its full exception.
            _logger.LogError(ex, "Failed to send Teams bot notification to user {UserId}", userId);
            return false;
        }
    }

    /// <summary>
    /// Creates a new conversation with a user from scratch and sends an adaptive card.
    /// This is needed when a user has never interacted with the bot before,
    /// so no conversation reference exists in the database.
    /// </summary>
    private async Task<bool> CreateConversationAndSendAsync(string userId, string botAppId, Attachment cardAttachment)
    {
        try
        {
            // A missing tenant setting leaves the tenant ID empty in the conversation parameters.
            var tenantId = _configuration["AzureAd:TenantId"] ?? string.Empty;

            // Find the most recent service URL from any existing conversation reference.
            // The service URL is consistent per tenant (e.g., "https://smba.trafficmanager.net/amer/").
            var anyServiceUrl = await _dbContext.BotConversationReferences
                .Where(r => !string.IsNullOrEmpty(r.ServiceUrl))
                .Select(r => r.ServiceUrl)
                .FirstOrDefaultAsync() ?? _configuration["TeamsBot:DefaultServiceUrl"] ?? "https://smba.trafficmanager.net/amer/";

            // The service URL above comes from a stored non-empty reference first, then
            // TeamsBot:DefaultServiceUrl, then the built-in default; the parameters ask for a
            // one-to-one chat with just the target user.
            var conversationParameters = new ConversationParameters
            {
                IsGroup = false,
                Bot = new ChannelAccount { Id = $"28:{botAppId}" },
                Members = new[] { new ChannelAccount { Id = userId } },
                TenantId = tenantId,
            };

            bool success = false;

            // The callback runs once the conversation exists; success becomes true only after the
            // reference is saved and the card is posted.
            await _botAdapter.CreateConversationAsync(
                botAppId,
                "msteams",
                anyServiceUrl,
                null,
                conversationParameters,
                async (turnContext, cancellationToken) =>
                {
                    // Capture and save the conversation reference for future notifications
                    var convRef = turnContext.Activity.GetConversationReference();
                    var convRefJson = JsonSerializer.Serialize(convRef);

                    // The reference is saved before the card is sent, so if sending fails
                    // afterwards the user still has a stored reference and later notices take the
                    // ContinueConversationAsync path; UserEmail is left empty.
                    _dbContext.BotConversationReferences.Add(new Core.Models.BotConversationReference
                    {
                        UserId = userId,
                        UserEmail = string.Empty,
                        ConversationId = convRef.Conversation?.Id ?? string.Empty,
                        ServiceUrl = convRef.ServiceUrl ?? string.Empty,
                        ConversationReferenceJson = convRefJson,
                        InstalledDate = DateTime.UtcNow,
                        LastActivityDate = DateTime.UtcNow
                    });
                    await _dbContext.SaveChangesAsync(cancellationToken);

                    // Send the adaptive card using the connector client provided in TurnState
                    var connectorClient = turnContext.TurnState.Get<IConnectorClient>();
                    // The card is posted through the connector client to the new conversation's ID
                    // rather than through the turn context.
                    var message = (Activity)MessageFactory.Attachment(cardAttachment);

                    await connectorClient.Conversations.SendToConversationAsync(
                        turnContext.Activity.Conversation.Id,
                        message,
                        cancellationToken);

                    success = true;
                    _logger.LogInformation("Created proactive conversation and sent notification to user {UserId}", userId);
                },
                CancellationToken.None);

            return success;
        }
        catch (Exception ex)
        {
            // Errors here are logged by message only, without the exception object, and reported
            // as false.
            _logger.LogWarning(
                "Cannot create proactive conversation for user {UserId} — bot may not be installed for this user in Teams. Error: {Error}",
                userId, ex.Message);
            return false;
        }
    }

    #endregion
}
