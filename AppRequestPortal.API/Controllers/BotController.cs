/*
 * Bridges the anonymous messages endpoint to the Bot Framework, passing each incoming request to
 * the adapter along with the registered bot.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Integration.AspNet.Core;
using Microsoft.Bot.Schema;

namespace AppRequestPortal.API.Controllers;

[Route("api/messages")]
[ApiController]
[AllowAnonymous]
public class BotController : ControllerBase
{
    private readonly IBotFrameworkHttpAdapter _adapter;
    private readonly IBot _bot;

    public BotController(IBotFrameworkHttpAdapter adapter, IBot bot)
    {
        _adapter = adapter;
        _bot = bot;
    }

    /// <summary>
    /// The adapter reads the activity from the request and writes the HTTP response itself.
    /// </summary>
    [HttpPost]
    public async Task PostAsync()
    {
        // Route bot activities through the Bot Framework adapter
        await _adapter.ProcessAsync(Request, Response, _bot);
    }
}
