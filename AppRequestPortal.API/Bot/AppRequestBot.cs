/*
 * Records, for each Azure AD user who talks to or installs this Teams bot, the conversation
 * reference needed to message them later, and deletes it when they uninstall. An "add"
 * installation, a conversation update that adds the bot itself and any incoming message all go
 * through SaveConversationReferenceAsync. That method upserts one BotConversationReferences row
 * keyed by the sender's AadObjectId. A "remove" installation deletes that row instead. Each
 * database step resolves AppDbContext from its own DI scope, and database errors are logged and
 * swallowed, so replies to the user are still sent when storage fails.
 */
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Azure.Identity;
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Teams;
using Microsoft.Bot.Schema;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace AppRequestPortal.API.Bot;

/// <summary>
/// Teams bot that handles proactive notifications.
/// Saves conversation references when users interact with the bot.
/// </summary>
public class AppRequestBot : TeamsActivityHandler
{
    /// <summary>
    /// Held instead of an AppDbContext so that each database operation can open a short-lived scope
    /// and dispose its context when it finishes.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AppRequestBot> _logger;

    public AppRequestBot(
        IServiceProvider serviceProvider,
        ILogger<AppRequestBot> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Handle bot installation - save conversation reference
    /// </summary>
    protected override async Task OnInstallationUpdateActivityAsync(
        ITurnContext<IInstallationUpdateActivity> turnContext,
        CancellationToken cancellationToken)
    {
        // Action is compared against the exact strings "add" and "remove"; any other value,
        // including null, leaves the turn without any handling.
        if (turnContext.Activity.Action == "add")
        {
            // Bot was installed
            await HandleBotInstalledAsync(turnContext, cancellationToken);
        }
        else if (turnContext.Activity.Action == "remove")
        {
            // Bot was uninstalled - clean up conversation reference
            await HandleBotUninstalledAsync(turnContext, cancellationToken);
        }
    }

    /// <summary>
    /// Handle when bot is added to a conversation (chat or team)
    /// </summary>
    protected override async Task OnConversationUpdateActivityAsync(
        ITurnContext<IConversationUpdateActivity> turnContext,
        CancellationToken cancellationToken)
    {
        // When members are added (bot added to chat)
        if (turnContext.Activity.MembersAdded != null)
        {
            foreach (var member in turnContext.Activity.MembersAdded)
            {
                // Only the added member whose Id equals the activity's Recipient (the bot itself)
                // triggers a save and welcome; users being added to the chat are ignored.
                if (member.Id == turnContext.Activity.Recipient.Id)
                {
                    // Bot was added - save conversation reference
                    await SaveConversationReferenceAsync(turnContext);
                    
                    // Send welcome message
                    await turnContext.SendActivityAsync(
                        MessageFactory.Text("Hello! I'm the App Request Portal bot. I'll send you notifications about your app requests, approvals, and installations. You don't need to message me directly."),
                        cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Handle incoming messages - save conversation reference
    /// </summary>
    protected override async Task OnMessageActivityAsync(
        ITurnContext<IMessageActivity> turnContext,
        CancellationToken cancellationToken)
    {
        // Save conversation reference on any message
        await SaveConversationReferenceAsync(turnContext);
        
        // Send a simple response
        await turnContext.SendActivityAsync(
            MessageFactory.Text("I'm the App Request Portal notification bot. I'll send you updates about your app requests automatically. You don't need to message me directly."),
            cancellationToken);
    }

    /// <summary>
    /// Handle bot installation event
    /// </summary>
    private async Task HandleBotInstalledAsync(
        ITurnContext turnContext,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Bot installed for user {UserId}",
            turnContext.Activity.From?.AadObjectId ?? "unknown");

        // The reference is saved before the welcome is sent; because the save catches its own
        // errors, the welcome still goes out if the database is unavailable.
        await SaveConversationReferenceAsync(turnContext);

        await turnContext.SendActivityAsync(
            MessageFactory.Text("Hello! I'm the App Request Portal bot. I'll send you notifications about your app requests, approvals, and installations. You don't need to message me directly."),
            cancellationToken);
    }

    /// <summary>
    /// Handle bot uninstallation - remove conversation reference from database
    /// </summary>
    private async Task HandleBotUninstalledAsync(
        ITurnContext turnContext,
        CancellationToken cancellationToken)
    {
        // The uninstall is matched to stored data only through the Azure AD object id, the same
        // key the save path writes.
        var userId = turnContext.Activity.From?.AadObjectId;
        
        if (string.IsNullOrEmpty(userId))
        {
            _logger.LogWarning("Bot uninstalled but no user ID available");
            return;
        }

        _logger.LogInformation("Bot uninstalled for user {UserId}", userId);

        try
        {
            // A fresh scope gives this operation its own DbContext, disposed when the scope ends
            // at the close of the try block.
            using var scope = _serviceProvider.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Only the first matching row is removed; if none exists, nothing is changed and
            // nothing is logged.
            var existingRef = await dbContext.BotConversationReferences
                .FirstOrDefaultAsync(r => r.UserId == userId, cancellationToken);

            if (existingRef != null)
            {
                dbContext.BotConversationReferences.Remove(existingRef);
                await dbContext.SaveChangesAsync(cancellationToken);
                
                _logger.LogInformation("Removed conversation reference for user {UserId}", userId);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged rather than rethrown, so a failed delete does not fail the
            // uninstall turn.
            _logger.LogError(ex, "Failed to remove conversation reference for user {UserId}", userId);
        }
    }

    /// <summary>
    /// Save or update conversation reference in database
    /// </summary>
    private async Task SaveConversationReferenceAsync(ITurnContext turnContext)
    {
        // UserId is the lookup key for the stored row, so an activity without an AadObjectId
        // cannot be saved and is skipped with a warning.
        var userId = turnContext.Activity.From?.AadObjectId;
        
        if (string.IsNullOrEmpty(userId))
        {
            _logger.LogWarning("Cannot save conversation reference: no AadObjectId");
            return;
        }

        // The whole reference is serialized to JSON so it can be stored in full; ConversationId
        // and ServiceUrl are also copied into their own columns, becoming empty strings when null.
        var conversationReference = turnContext.Activity.GetConversationReference();
        var referenceJson = JsonSerializer.Serialize(conversationReference);

        try
        {
            using var scope = _serviceProvider.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Unlike the uninstall path, this query and the save below receive no cancellation
            // token.
            var existingRef = await dbContext.BotConversationReferences
                .FirstOrDefaultAsync(r => r.UserId == userId);

            if (existingRef != null)
            {
                // Update existing
                existingRef.ConversationId = conversationReference.Conversation?.Id ?? string.Empty;
                existingRef.ServiceUrl = conversationReference.ServiceUrl ?? string.Empty;
                existingRef.ConversationReferenceJson = referenceJson;
                // InstalledDate is written only on insert, so updates keep the first-seen date and
                // move only LastActivityDate forward.
                existingRef.LastActivityDate = DateTime.UtcNow;
                // The sender's display Name is stored as UserEmail; on update a null Name keeps
                // the previous value, while on insert it becomes an empty string.
                existingRef.UserEmail = turnContext.Activity.From?.Name ?? existingRef.UserEmail;
            }
            else
            {
                // Create new
                var newRef = new BotConversationReference
                {
                    UserId = userId,
                    UserEmail = turnContext.Activity.From?.Name ?? string.Empty,
                    ConversationId = conversationReference.Conversation?.Id ?? string.Empty,
                    ServiceUrl = conversationReference.ServiceUrl ?? string.Empty,
                    ConversationReferenceJson = referenceJson,
                    InstalledDate = DateTime.UtcNow,
                    LastActivityDate = DateTime.UtcNow
                };
                
                dbContext.BotConversationReferences.Add(newRef);
            }

            // A single SaveChangesAsync commits either the update or the insert chosen above.
            await dbContext.SaveChangesAsync();
            
            _logger.LogInformation("Saved conversation reference for user {UserId}", userId);
        }
        catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.SqlClient.SqlException sqlEx && sqlEx.Number == 2601)
        {
            // Duplicate key - entity was created between our check and insert
            // Retry as update
            _logger.LogDebug("Duplicate key on insert for user {UserId}, retrying as update", userId);
            
            // SQL Server error 2601 is a duplicate key in a unique index, which happens when
            // another turn inserts the same UserId between the lookup and this insert. The retry
            // opens a new scope because the failed context still tracks the rejected added entity.
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                var existingRef = await dbContext.BotConversationReferences
                    .FirstOrDefaultAsync(r => r.UserId == userId);

                // The retry runs only once and only updates; if the row still cannot be found,
                // nothing is saved and nothing is logged.
                if (existingRef != null)
                {
                    existingRef.ConversationId = conversationReference.Conversation?.Id ?? string.Empty;
                    existingRef.ServiceUrl = conversationReference.ServiceUrl ?? string.Empty;
                    existingRef.ConversationReferenceJson = referenceJson;
                    existingRef.LastActivityDate = DateTime.UtcNow;
                    existingRef.UserEmail = turnContext.Activity.From?.Name ?? existingRef.UserEmail;
                    
                    await dbContext.SaveChangesAsync();
                    
                    _logger.LogInformation("Updated conversation reference for user {UserId} (retry after duplicate)", userId);
                }
            }
            catch (Exception retryEx)
            {
                // A failure on the retry is logged and swallowed like every other error in this
                // method.
                _logger.LogError(retryEx, "Failed to update conversation reference on retry for user {UserId}", userId);
            }
        }
        catch (Exception ex)
        {
            // This catches all other failures, including update errors with SQL numbers other than
            // 2601, so reference storage never interrupts the bot's replies.
            _logger.LogError(ex, "Failed to save conversation reference for user {UserId}", userId);
        }
    }
}
