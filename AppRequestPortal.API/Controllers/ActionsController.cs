/*
 * Lets a signed-in user approve or reject a pending app request from an email link, by checking
 * the link's token against the token stored on the request. Each action loads the request with its
 * App, compares the tokens in constant time and returns early if the request is no longer Pending.
 * It then reads the caller's id and email from claims and passes them to the approval service. An
 * audit entry with the client IP is written only after the service reports success, and any
 * exception becomes a 500 response.
 */
using AppRequestPortal.Core.Models;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Handles email action buttons for approvals and rejections.
/// These endpoints use action tokens in URLs for one-click actions from emails.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class ActionsController : ControllerBase
{
    /// <summary>
    /// Used here only to read the request and its token. The status change itself is made through
    /// _approvalService.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly IApprovalService _approvalService;
    private readonly IAuditService _auditService;
    private readonly ILogger<ActionsController> _logger;

    public ActionsController(
        AppDbContext dbContext,
        IApprovalService approvalService,
        IAuditService auditService,
        ILogger<ActionsController> logger)
    {
        _dbContext = dbContext;
        _approvalService = approvalService;
        _auditService = auditService;
        _logger = logger;
    }

    /// <summary>
    /// Tries the "oid" claim, then the long-form object identifier claim, then NameIdentifier, and
    /// the first non-null value wins, so tokens that carry the id under different claim types map
    /// to one user id.
    /// </summary>
    private string? GetUserId() => User.FindFirstValue("oid") ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
    private string? GetUserEmail() => User.FindFirstValue("preferred_username") ?? User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email");
    /// <summary>
    /// Falls back to the email, so this is null only when no name or email claim is present;
    /// callers then substitute "Unknown User".
    /// </summary>
    private string? GetUserDisplayName() => User.FindFirstValue("name") ?? User.FindFirstValue(ClaimTypes.Name) ?? GetUserEmail();
    /// <summary>
    /// Returns "unknown" when the connection has no remote address, so the audit call always
    /// receives a string.
    /// </summary>
    private string GetClientIpAddress() => HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    /// <summary>
    /// Approve a request via email one-click action
    /// </summary>
    [HttpPost("approve/{requestId}")]
    [Authorize] // Requires user to be logged in
    public async Task<IActionResult> ApproveFromEmail(string requestId, [FromQuery] string token)
    {
        // Everything, including the token check and the service call, runs inside this try, so
        // unexpected failures end as a 500 rather than an unhandled exception.
        try
        {
            // Get request with token validation
            var request = await _dbContext.AppRequests
                .Include(r => r.App)
                .FirstOrDefaultAsync(r => r.Id == requestId);

            // An unknown requestId gives 404 before any token is checked.
            if (request == null)
            {
                return NotFound(new { error = "Request not found" });
            }

            // Validate action token
            if (string.IsNullOrEmpty(request.ActionToken) || string.IsNullOrEmpty(token) || 
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(request.ActionToken),
                    System.Text.Encoding.UTF8.GetBytes(token)))
            {
                // Reached when either token is missing or the UTF-8 bytes differ. FixedTimeEquals
                // returns false for different lengths, and the empty checks stop two empty tokens
                // from matching each other.
                _logger.LogWarning("Invalid action token for request {RequestId}", requestId);
                return BadRequest(new { error = "Invalid or expired action token" });
            }

            // Check if already processed
            if (request.Status != RequestStatus.Pending)
            {
                // Answers 200 rather than an error so a repeated click reports the current state.
                // For example, a request whose Status is Approved yields "Request has already been
                // approved" with alreadyProcessed set to true.
                return Ok(new { message = $"Request has already been {request.Status.ToString().ToLower()}", alreadyProcessed = true });
            }

            // Get approver info from authenticated session
            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userName = GetUserDisplayName();

            // Id and email are both required because the approval service and the audit log take
            // them. A missing display name is tolerated.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(userEmail))
            {
                return Unauthorized(new { error = "Unable to identify user" });
            }

            // Process approval
            var result = await _approvalService.ProcessApprovalAsync(
                requestId, userId, userEmail, userName ?? "Unknown User", 
                true, "Approved via email");

            // The service's own result decides the outcome even after the Pending check above, and
            // its message is passed back in a 400.
            if (!result.Success)
            {
                return BadRequest(new { error = result.Message });
            }

            // Log audit
            await _auditService.LogAsync(userId, userEmail, "Request.Approved", 
                "Request", requestId, "Approved via email action", GetClientIpAddress());

            // Written only after the audit call completes, so it marks a fully processed approval.
            _logger.LogInformation("Request {RequestId} approved via email by {UserId}", requestId, userId);

            return Ok(new { message = "Request approved successfully", requestId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error approving request {RequestId} via email", requestId);
            // The exception is logged, but only a generic message is returned to the caller.
            return StatusCode(500, new { error = "Error processing approval" });
        }
    }

    /// <summary>
    /// Reject a request via email one-click action
    /// </summary>
    [HttpPost("reject/{requestId}")]
    [Authorize] // Requires user to be logged in
    public async Task<IActionResult> RejectFromEmail(string requestId, [FromQuery] string token, [FromBody] RejectEmailActionRequest? body = null)
    {
        // Follows the same steps as ApproveFromEmail. It differs only in the optional reason body
        // and the false flag passed to the service.
        try
        {
            // Get request with token validation
            var request = await _dbContext.AppRequests
                .Include(r => r.App)
                .FirstOrDefaultAsync(r => r.Id == requestId);

            if (request == null)
            {
                return NotFound(new { error = "Request not found" });
            }

            // Validate action token
            if (string.IsNullOrEmpty(request.ActionToken) || string.IsNullOrEmpty(token) || 
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(request.ActionToken),
                    System.Text.Encoding.UTF8.GetBytes(token)))
            {
                _logger.LogWarning("Invalid action token for request {RequestId}", requestId);
                return BadRequest(new { error = "Invalid or expired action token" });
            }

            // Check if already processed
            if (request.Status != RequestStatus.Pending)
            {
                return Ok(new { message = $"Request has already been {request.Status.ToString().ToLower()}", alreadyProcessed = true });
            }

            // Get approver info from authenticated session
            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userName = GetUserDisplayName();

            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(userEmail))
            {
                return Unauthorized(new { error = "Unable to identify user" });
            }

            // The body is optional, so a missing body or a null Reason gives the default text. An
            // empty Reason string is kept as is. For example, Reason "Duplicate" is sent to the
            // service and logged as "Rejected via email action: Duplicate".
            var reason = body?.Reason ?? "Rejected via email";

            // Process rejection
            var result = await _approvalService.ProcessApprovalAsync(
                requestId, userId, userEmail, userName ?? "Unknown User",
                false, reason);

            if (!result.Success)
            {
                return BadRequest(new { error = result.Message });
            }

            // Log audit
            await _auditService.LogAsync(userId, userEmail, "Request.Rejected", 
                "Request", requestId, $"Rejected via email action: {reason}", GetClientIpAddress());

            _logger.LogInformation("Request {RequestId} rejected via email by {UserId}", requestId, userId);

            return Ok(new { message = "Request rejected successfully", requestId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error rejecting request {RequestId} via email", requestId);
            // The exception is logged, but only a generic message is returned to the caller.
            return StatusCode(500, new { error = "Error processing rejection" });
        }
    }
}
