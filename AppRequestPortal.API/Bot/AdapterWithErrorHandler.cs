/*
 * Bot Framework adapter that installs a turn error handler: every unhandled exception in a bot
 * turn is logged, and unless it is a 403 error response from the Teams API it is also echoed back
 * to the conversation as a trace activity.
 */
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Integration.AspNet.Core;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;

namespace AppRequestPortal.API.Bot;

public class AdapterWithErrorHandler : CloudAdapter
{
    public AdapterWithErrorHandler(BotFrameworkAuthentication auth, ILogger<AdapterWithErrorHandler> logger)
        : base(auth, logger)
    {
        OnTurnError = async (turnContext, exception) =>
        {
            // 403 from Teams API (e.g. user not licensed) – don't send error message back to bot
            if (exception is Microsoft.Bot.Schema.ErrorResponseException ex && ex.Response?.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                logger.LogWarning("Bot turn error: Forbidden — user may not have a Teams license");
            }
            else
            {
                logger.LogError(exception, "Bot turn error: {Message}", exception.Message);
            }
            // Same Forbidden test as above, inverted: the trace is skipped exactly for the 403
            // case, so an unlicensed user's turn produces only the warning log.
            if (exception is not Microsoft.Bot.Schema.ErrorResponseException errEx || errEx.Response?.StatusCode != System.Net.HttpStatusCode.Forbidden)
            {
                await turnContext.TraceActivityAsync(
                    "OnTurnError Trace",
                    exception.Message,
                    "https://www.botframework.com/schemas/error",
                    "TurnError");
            }
        };
    }
}
