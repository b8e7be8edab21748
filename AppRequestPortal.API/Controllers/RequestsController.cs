/*
 * Serves the app-request REST endpoints: listing a caller's requests and pending approvals,
 * creating single and bulk requests (optionally on behalf of another user), viewing, approving,
 * rejecting, retrying and cancelling them. Every endpoint first resolves the caller from token
 * claims through the three claim helpers, then authorizes through group-membership checks built
 * from portal settings with configuration as fallback. Creation runs a fixed gauntlet (license,
 * identity, on-behalf permission, app visibility, acknowledgment, duplicate pending request,
 * existing access) before saving a Pending row. It then either hands the row to the approval
 * workflow or auto-approves it by adding a user or device to the app's target group. Each action
 * catches all exceptions and turns them into a logged 500 with a generic message.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Controller for managing app requests.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class RequestsController : ControllerBase
{
    /// <summary>
    /// Directory service used both for membership tests (admin, approver and on-behalf groups,
    /// existing app access) and for adding users or devices to an app's target group.
    /// </summary>
    private readonly IAzureADService _azureADService;
    private readonly IApprovalService _approvalService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Supplies the stored group IDs; the admin and approver IDs it returns take precedence over
    /// the configuration values, which are read only when the stored value is null or empty.
    /// </summary>
    private readonly IPortalSettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Read only for the AppSettings:AdminGroupId and AppSettings:ApproverGroupId fallbacks.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<RequestsController> _logger;
    /// <summary>
    /// The controller queries and saves app requests directly through this context rather than
    /// through a repository; Apps, AppRequests and RequestApprovals are the sets it touches.
    /// </summary>
    private readonly AppDbContext _dbContext;

    public RequestsController(
        IAzureADService azureADService,
        IApprovalService approvalService,
        INotificationService notificationService,
        IPortalSettingsService settingsService,
        ILicenseService licenseService,
        IAuditService auditService,
        IConfiguration configuration,
        ILogger<RequestsController> logger,
        AppDbContext dbContext)
    {
        _azureADService = azureADService;
        _approvalService = approvalService;
        _notificationService = notificationService;
        _settingsService = settingsService;
        _licenseService = licenseService;
        _auditService = auditService;
        _configuration = configuration;
        _logger = logger;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Resolves the caller's object ID by trying the short "oid" claim, then the long-form
    /// object-identifier claim type, then the standard name identifier, taking the first one that
    /// is present; null means none of the three exists and callers treat that as unauthenticated.
    /// </summary>
    private string? GetUserId()
    {
        return User.FindFirstValue("oid")
            ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier")
            ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
    }

    /// <summary>
    /// The order matters: preferred_username wins even when a separate email claim exists, so the
    /// stored UserEmail may be a sign-in name rather than a mailbox address.
    /// </summary>
    private string? GetUserEmail()
    {
        // Azure AD may return email in different claim types
        return User.FindFirstValue("preferred_username")
            ?? User.FindFirstValue(ClaimTypes.Email)
            ?? User.FindFirstValue("email")
            ?? User.FindFirstValue(ClaimTypes.Upn)
            ?? User.FindFirstValue("upn");
    }

    /// <summary>
    /// Falls back to the standard name claim when the short "name" claim is missing; callers
    /// substitute the email or "Unknown User" when both are null.
    /// </summary>
    private string? GetUserName()
    {
        return User.FindFirstValue("name")
            ?? User.FindFirstValue(ClaimTypes.Name);
    }

    /// <summary>
    /// Gets the client IP address from the request context.
    /// </summary>
    private string GetClientIpAddress()
    {
        // Returns the literal "unknown" when the connection has no remote address, so audit
        // entries always get a non-null IP string.
        return HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Returns true if the caller is in either the admin or the approver group, so every endpoint
    /// guarded by this check treats approvers exactly like admins. Each group ID is resolved
    /// independently: a blank stored value is replaced by the configuration value, and if both end
    /// up blank nobody passes.
    /// </summary>
    private async Task<bool> IsAdminOrApproverAsync()
    {
        var userId = GetUserId();
        if (string.IsNullOrEmpty(userId)) return false;

        // Try database settings first, then fall back to configuration
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;
        var approverGroupId = settings.ApproverGroupId;

        // Example: stored AdminGroupId empty and configuration has an admin ID, stored
        // ApproverGroupId set; the admin ID comes from configuration and the approver ID from the
        // database.
        if (string.IsNullOrEmpty(adminGroupId))
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        if (string.IsNullOrEmpty(approverGroupId))
            approverGroupId = _configuration["AppSettings:ApproverGroupId"];

        // If no groups configured, nobody is an admin or approver
        if (string.IsNullOrEmpty(adminGroupId) && string.IsNullOrEmpty(approverGroupId))
        {
            return false;
        }

        // The admin group is tested first and short-circuits, so an admin causes only one
        // directory lookup; a non-admin costs up to two.
        if (!string.IsNullOrEmpty(adminGroupId) &&
            await _azureADService.IsUserInGroupAsync(userId, adminGroupId))
            return true;

        if (!string.IsNullOrEmpty(approverGroupId) &&
            await _azureADService.IsUserInGroupAsync(userId, approverGroupId))
            return true;

        return false;
    }

    /// <summary>
    /// Checks if the current user can request apps on behalf of others.
    /// </summary>
    private async Task<bool> CanRequestOnBehalfAsync()
    {
        var userId = GetUserId();
        if (string.IsNullOrEmpty(userId)) return false;

        var settings = await _settingsService.GetSettingsAsync();

        // Admins can always request on behalf
        var adminGroupId = string.IsNullOrEmpty(settings.AdminGroupId) ? _configuration["AppSettings:AdminGroupId"] : settings.AdminGroupId;
        // Uses the same stored-then-configuration fallback as the admin lookup above, but the
        // on-behalf group below has no configuration fallback and is checked only when stored in
        // settings.
        if (!string.IsNullOrEmpty(adminGroupId))
        {
            if (await _azureADService.IsUserInGroupAsync(userId, adminGroupId))
                return true;
        }

        // Check if user is in the on-behalf group
        if (!string.IsNullOrEmpty(settings.RequestOnBehalfGroupId))
        {
            // Reached only when the caller is not an admin or no admin group is configured; a
            // blank on-behalf group ID means only admins can request for others.
            if (await _azureADService.IsUserInGroupAsync(userId, settings.RequestOnBehalfGroupId))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Checks if the current user can request on behalf of others.
    /// </summary>
    [HttpGet("can-request-on-behalf")]
    public async Task<IActionResult> CanRequestOnBehalf()
    {
        // Lets the client decide whether to offer an on-behalf option; the create endpoints repeat
        // the same check server-side before honouring an on-behalf request.
        try
        {
            var canRequestOnBehalf = await CanRequestOnBehalfAsync();
            return Ok(new { canRequestOnBehalf });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking on-behalf permission");
            // Any lookup error is reported as "not permitted" with a 200 rather than as a server
            // error, so the client just hides the option.
            return Ok(new { canRequestOnBehalf = false });
        }
    }

    /// <summary>
    /// Gets requests for the current user.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetUserRequests()
    {
        try
        {
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId)) return Unauthorized();

            // Matches only on UserId, which is always the person who submitted; requests someone
            // else created on the caller's behalf appear in that submitter's list, not the
            // caller's. Newest first by RequestedDate, with the app and approval rows loaded for
            // display.
            var requests = await _dbContext.AppRequests
                .Include(r => r.App)
                .Include(r => r.Approvals)
                .Where(r => r.UserId == userId)
                .OrderByDescending(r => r.RequestedDate)
                .ToListAsync();

            return Ok(requests);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving requests");
            return StatusCode(500, new { error = "Error retrieving requests" });
        }
    }

    /// <summary>
    /// Gets pending approvals for the current user.
    /// </summary>
    [HttpGet("pending")]
    public async Task<IActionResult> GetPendingApprovals()
    {
        try
        {
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId)) return Unauthorized();

            // Which requests count as awaiting this user is decided entirely by the approval
            // service; the controller adds no filtering.
            var pending = await _approvalService.GetRequestsPendingApprovalByUserAsync(userId);
            return Ok(pending);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving pending approvals");
            return StatusCode(500, new { error = "Error retrieving pending approvals" });
        }
    }

    /// <summary>
    /// Creates a new app request.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateRequest([FromBody] CreateRequestDto request)
    {
        try
        {
            // Check license status before processing request (with system fallback to production license)
            var licenseStatus = await _licenseService.CheckLicenseStatusAsync(useSystemFallback: true);
            // The license check runs before user identity is resolved, so an invalid license
            // blocks every caller, including ones that would otherwise be rejected as
            // unauthorized.
            if (!licenseStatus.IsValid)
            {
                _logger.LogWarning("Request blocked due to license issue: {Message}", licenseStatus.Message);

                // Return user-friendly message based on license issue type
                string userMessage = "Unable to process your request at this time. ";
                // Only one reason is reported, in a fixed priority: expired, then over the device
                // limit, then tenant unauthorized, then a generic message when none of those flags
                // is set. The 503 carries licenseIssue so the client can tell this apart from
                // other errors.
                if (licenseStatus.IsExpired)
                {
                    userMessage += "The App Request Portal license has expired. Please contact your IT administrator.";
                }
                else if (licenseStatus.IsOverDeviceLimit)
                {
                    userMessage += "The organization has exceeded its licensed device count. Please contact your IT administrator.";
                }
                else if (licenseStatus.IsTenantUnauthorized)
                {
                    userMessage += "This organization is not authorized to use this service. Please contact your IT administrator.";
                }
                else
                {
                    userMessage += "Please contact your IT administrator for assistance.";
                }

                return StatusCode(503, new { error = userMessage, licenseIssue = true });
            }

            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userName = GetUserName();

            // Both an object ID and an email-like claim are required because the new request
            // stores both and the duplicate and access checks depend on the ID.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(userEmail))
            {
                // The full claim list goes only to the log to diagnose which claim types the token
                // carried; the response reveals just whether each value was found.
                var claims = User.Claims.Select(c => new { c.Type, c.Value }).ToList();
                _logger.LogWarning("Unable to identify user. UserId: {UserId}, UserEmail: {UserEmail}, Claims: {@Claims}", userId, userEmail, claims);
                return Unauthorized(new { error = "Unable to identify user", hint = $"UserId found: {!string.IsNullOrEmpty(userId)}, Email found: {!string.IsNullOrEmpty(userEmail)}" });
            }

            // Check if this is an on-behalf request
            var isOnBehalfRequest = !string.IsNullOrEmpty(request.OnBehalfOfUserId);
            // Requester and target start out identical; they diverge only in the on-behalf branch,
            // and the target is what the access check, group assignment and audit text use.
            var targetUserId = userId;
            var targetUserEmail = userEmail;

            // An on-behalf request is signalled purely by a non-empty OnBehalfOfUserId; a supplied
            // OnBehalfOfEmail without the ID is ignored and the request is made for the caller.
            if (isOnBehalfRequest)
            {
                // Verify the user has permission to request on behalf
                var canRequestOnBehalf = await CanRequestOnBehalfAsync();
                if (!canRequestOnBehalf)
                {
                    _logger.LogWarning("User {UserId} attempted to request on behalf without permission", userId);
                    return StatusCode(403, new { error = "You do not have permission to request apps on behalf of other users." });
                }

                // Target user info must be provided
                if (string.IsNullOrEmpty(request.OnBehalfOfEmail))
                {
                    return BadRequest(new { error = "Target user email is required for on-behalf requests" });
                }

                // The target ID is taken from the request body as given; it is not looked up or
                // verified against the directory here. The email is used only in log and audit
                // text.
                targetUserId = request.OnBehalfOfUserId;
                targetUserEmail = request.OnBehalfOfEmail;

                _logger.LogInformation("User {RequesterId} ({RequesterEmail}) creating request on behalf of user {TargetUserId} ({TargetEmail})",
                    userId, userEmail, targetUserId, targetUserEmail);
            }

            // FindAsync looks up by primary key; a missing app gives 404, while a hidden one gives
            // 400 below so clients can distinguish them.
            var app = await _dbContext.Apps.FindAsync(request.AppId);
            if (app == null)
            {
                return NotFound(new { error = "App not found" });
            }

            // Hidden apps cannot be requested even by on-behalf requesters or admins.
            if (!app.IsVisible)
            {
                return BadRequest(new { error = "App is not available for request" });
            }

            // Check if acknowledgment is required
            if (app.RequiresAcknowledgment && !request.HasAcknowledged)
            {
                return BadRequest(new { error = "You must acknowledge the terms before requesting this app", requiresAcknowledgment = true, acknowledgmentText = app.AcknowledgmentText });
            }

            // Check for duplicate request (check target user, not requester, for on-behalf requests)
            var requestTargetUserId = isOnBehalfRequest ? request.OnBehalfOfUserId : userId;
            // A request "belongs" to its on-behalf target if one is set, otherwise to its
            // submitter. Example: A earlier asked for app X on behalf of B and it is still
            // Pending; now B asks for X himself, the stored row evaluates to B, matches, and B's
            // request is rejected as a duplicate. Only Pending rows block; approved, failed or
            // completed ones do not.
            var existingRequest = await _dbContext.AppRequests
                .FirstOrDefaultAsync(r => r.AppId == request.AppId &&
                                          (r.RequestedOnBehalfOfUserId ?? r.UserId) == requestTargetUserId &&
                                          r.Status == RequestStatus.Pending);

            if (existingRequest != null)
            {
                // Same check, different wording depending on whether the caller or someone else is
                // the target.
                var errorMessage = isOnBehalfRequest
                    ? "The target user already has a pending request for this app"
                    : "You already have a pending request for this app";
                return BadRequest(new { error = errorMessage });
            }

            // Check if target user already has access (check device group for devices, user group for users)
            if (!string.IsNullOrEmpty(app.TargetGroupId))
            {
                // Skipped entirely for apps without a target group, since membership is the only
                // signal of existing access this code has.
                bool alreadyHasAccess = false;
                // A device ID is used only when the app is device-assigned and the client supplied
                // one; otherwise, even for a device-assigned app, the target user's membership is
                // tested. Both cases go through the same membership method, with the device ID
                // passed in place of a user ID.
                if (app.AssignmentType == AssignmentType.Device && !string.IsNullOrEmpty(request.DeviceId))
                {
                    // For device-assigned apps, check if the specific device is in the group
                    alreadyHasAccess = await _azureADService.IsUserInGroupAsync(request.DeviceId, app.TargetGroupId);
                }
                else
                {
                    // For user-assigned apps, check if the target user is in the group
                    alreadyHasAccess = await _azureADService.IsUserInGroupAsync(targetUserId, app.TargetGroupId);
                }

                if (alreadyHasAccess)
                {
                    var errorMessage = isOnBehalfRequest
                        ? "The target user already has access to this app"
                        : "You already have access to this app";
                    return BadRequest(new { error = errorMessage, alreadyAssigned = true });
                }
            }

            // UserId and UserEmail always record the submitter; the target is recorded separately
            // in the three on-behalf fields, which stay null for self-requests. The duplicate
            // check and retry rely on this split.
            var appRequest = new AppRequest
            {
                Id = Guid.NewGuid().ToString(),
                AppId = request.AppId,
                UserId = userId,
                UserEmail = userEmail,
                UserDisplayName = userName ?? userEmail,
                DeviceId = request.DeviceId,
                DeviceName = request.DeviceName,
                Justification = request.Justification,
                Status = RequestStatus.Pending,
                RequestedDate = DateTime.UtcNow,
                // On-behalf fields
                RequestedOnBehalfOfUserId = isOnBehalfRequest ? request.OnBehalfOfUserId : null,
                RequestedOnBehalfOfEmail = isOnBehalfRequest ? request.OnBehalfOfEmail : null,
                RequestedOnBehalfOfDisplayName = isOnBehalfRequest ? request.OnBehalfOfDisplayName : null
            };

            // This first save commits the row as Pending before any workflow or directory call, so
            // if a later step throws, the caller gets a 500 but the Pending row remains and will
            // block an identical request as a duplicate.
            _dbContext.AppRequests.Add(appRequest);
            await _dbContext.SaveChangesAsync();

            // Reload app
            appRequest.App = app;

            // Initialize approval workflow if required
            if (app.RequiresApproval)
            {
                // The approval service receives the saved request with its App set in memory just
                // above, and owns all further status changes for this path.
                await _approvalService.InitializeWorkflowAsync(appRequest);
            }
            else
            {
                // Auto-approve and assign
                appRequest.Status = RequestStatus.Approved;
                // The status is set to Approved only in memory and is then overwritten below
                // before the next save, so what persists is Completed or Failed together with this
                // ReviewedDate.
                appRequest.ReviewedDate = DateTime.UtcNow;

                // With a target group the outcome depends on the directory call; without one the
                // request is completed immediately and any delivery is left to the install flag.
                if (!string.IsNullOrEmpty(app.TargetGroupId))
                {
                    // Check if this is a device assignment and we have a device ID
                    bool success;
                    // Device assignment needs both a device-assigned app and a device ID on the
                    // request; otherwise the target user (the on-behalf user if any) is added.
                    if (app.AssignmentType == AssignmentType.Device && !string.IsNullOrEmpty(appRequest.DeviceId))
                    {
                        success = await _azureADService.AddDeviceToGroupAsync(appRequest.DeviceId, app.TargetGroupId);
                    }
                    else
                    {
                        success = await _azureADService.AddUserToGroupAsync(targetUserId, app.TargetGroupId);
                    }

                    // A false result from the directory call does not abort: the request is saved
                    // as Failed with a CompletedDate and still returned with 200, and RetryRequest
                    // can later pick it up.
                    appRequest.Status = success ? RequestStatus.Completed : RequestStatus.Failed;
                    appRequest.CompletedDate = DateTime.UtcNow;

                    // Mark for background processing if Win32 app with group assignment
                    if (success && !string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
                    {
                        // Only apps with an Intune app ID that does not start with "winget-" are
                        // queued; example: "winget-abc" is left alone while "1234" becomes
                        // PendingInstall. For the group path this happens only after a successful
                        // add.
                        appRequest.InstallStatus = InstallStatus.PendingInstall;
                    }
                }
                else
                {
                    // No group to join, so the request is considered fulfilled at once; the
                    // install flag below follows the same prefix rule but without a success
                    // condition.
                    appRequest.Status = RequestStatus.Completed;
                    appRequest.CompletedDate = DateTime.UtcNow;

                    // Mark for background processing if Win32 app without group (direct Intune assignment)
                    if (!string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
                    {
                        appRequest.InstallStatus = InstallStatus.PendingInstall;
                    }
                }

                // Second save persists the auto-approval outcome; the approval-workflow branch has
                // no save here because the service handles it.
                await _dbContext.SaveChangesAsync();
            }

            // Send notification
            await _notificationService.SendRequestSubmittedNotificationAsync(appRequest);

            // Log audit entry
            var auditDetails = isOnBehalfRequest
                ? $"Requested on behalf of {targetUserEmail}"
                : $"App: {app.DisplayName}";
            // The audit actor is always the submitter. The detail text names the target's email
            // for on-behalf requests and the app name otherwise, so on-behalf entries do not
            // mention the app.
            await _auditService.LogAsync(userId, userEmail, "Request.Created", "Request", appRequest.Id, auditDetails, GetClientIpAddress());

            _logger.LogInformation("Request created: {RequestId} for app {AppId} by user {UserId}",
                appRequest.Id, request.AppId, userId);

            // Returns the full entity with its final status, so clients can see immediately
            // whether an auto-approved request completed or failed.
            return Ok(appRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating request");
            return StatusCode(500, new { error = "Error creating request" });
        }
    }

    /// <summary>
    /// Creates multiple app requests at once.
    /// </summary>
    [HttpPost("bulk")]
    public async Task<IActionResult> CreateBulkRequest([FromBody] CreateBulkRequestDto request)
    {
        try
        {
            // Validate request
            if (request.AppIds == null || request.AppIds.Count == 0)
            {
                return BadRequest(new { error = "At least one app must be selected" });
            }

            // The limit applies to the list as sent, before duplicates are removed; 21 entries are
            // rejected even if only three distinct apps are among them.
            if (request.AppIds.Count > 20)
            {
                return BadRequest(new { error = "Maximum 20 apps can be requested at once" });
            }

            // Check license status
            var licenseStatus = await _licenseService.CheckLicenseStatusAsync(useSystemFallback: true);
            // Unlike the single-request endpoint, every license problem yields the same generic
            // message here.
            if (!licenseStatus.IsValid)
            {
                _logger.LogWarning("Bulk request blocked due to license issue: {Message}", licenseStatus.Message);
                return StatusCode(503, new { error = "Unable to process requests. Please contact your IT administrator.", licenseIssue = true });
            }

            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userName = GetUserName();

            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(userEmail))
            {
                return Unauthorized(new { error = "Unable to identify user" });
            }

            // On-behalf request handling
            var isOnBehalfRequest = !string.IsNullOrEmpty(request.OnBehalfOfUserId);
            // From here the permission and target-email checks mirror CreateRequest; they run once
            // for the whole batch, before any app is examined.
            var targetUserId = userId;
            var targetUserEmail = userEmail;

            if (isOnBehalfRequest)
            {
                var canRequestOnBehalf = await CanRequestOnBehalfAsync();
                if (!canRequestOnBehalf)
                {
                    _logger.LogWarning("User {UserId} attempted bulk request on behalf without permission", userId);
                    return StatusCode(403, new { error = "You do not have permission to request apps on behalf of other users." });
                }

                if (string.IsNullOrEmpty(request.OnBehalfOfEmail))
                {
                    return BadRequest(new { error = "Target user email is required for on-behalf requests" });
                }

                // Every app in the batch is requested for this one target.
                targetUserId = request.OnBehalfOfUserId;
                targetUserEmail = request.OnBehalfOfEmail;
            }

            // Track results for each app
            var succeeded = new List<BulkRequestAppResult>();
            // Each app ends in exactly one of the four lists; the loop uses continue after each
            // classification so no app is counted twice.
            var alreadyHasAccess = new List<BulkRequestAppResult>();
            var pendingRequest = new List<BulkRequestAppResult>();
            var failed = new List<BulkRequestAppResult>();

            // Distinct makes repeated IDs produce a single request; example: [a, a, b] runs two
            // iterations and yields at most two requests.
            foreach (var appId in request.AppIds.Distinct())
            {
                // Apps are processed and saved one at a time, so a failure partway through leaves
                // earlier apps already saved, notified and audited even though the whole call
                // returns 500.
                var app = await _dbContext.Apps.FindAsync(appId);
                if (app == null)
                {
                    // Unknown and hidden apps both go to failed with no request ID; unknown ones
                    // get the placeholder name "Unknown" since there is no record to read.
                    failed.Add(new BulkRequestAppResult(appId, "Unknown", null));
                    continue;
                }

                if (!app.IsVisible)
                {
                    failed.Add(new BulkRequestAppResult(appId, app.DisplayName, null));
                    continue;
                }

                // Check for existing pending request
                var existingRequest = await _dbContext.AppRequests
                    .FirstOrDefaultAsync(r => r.AppId == appId &&
                                              (r.RequestedOnBehalfOfUserId ?? r.UserId) == targetUserId &&
                                              r.Status == RequestStatus.Pending);

                // Same ownership rule as the single endpoint; the existing request's ID is
                // returned so the client can link to it instead of creating another.
                if (existingRequest != null)
                {
                    pendingRequest.Add(new BulkRequestAppResult(appId, app.DisplayName, existingRequest.Id));
                    continue;
                }

                // Check if target user already has access
                if (!string.IsNullOrEmpty(app.TargetGroupId))
                {
                    // Unlike CreateRequest, the bulk path never consults a device ID and always
                    // tests the target user's membership, whatever the app's assignment type.
                    var hasAccess = await _azureADService.IsUserInGroupAsync(targetUserId, app.TargetGroupId);
                    if (hasAccess)
                    {
                        alreadyHasAccess.Add(new BulkRequestAppResult(appId, app.DisplayName, null));
                        continue;
                    }
                }

                // Create the request
                var appRequest = new AppRequest
                {
                    Id = Guid.NewGuid().ToString(),
                    AppId = appId,
                    UserId = userId,
                    UserEmail = userEmail,
                    UserDisplayName = userName ?? userEmail,
                    Justification = request.Justification,
                    Status = RequestStatus.Pending,
                    RequestedDate = DateTime.UtcNow,
                    RequestedOnBehalfOfUserId = isOnBehalfRequest ? request.OnBehalfOfUserId : null,
                    RequestedOnBehalfOfEmail = isOnBehalfRequest ? request.OnBehalfOfEmail : null,
                    RequestedOnBehalfOfDisplayName = isOnBehalfRequest ? request.OnBehalfOfDisplayName : null
                };

                // Bulk requests carry no device fields and no acknowledgment flag is checked; each
                // row is saved as Pending before its approval or assignment step, as in
                // CreateRequest.
                _dbContext.AppRequests.Add(appRequest);
                await _dbContext.SaveChangesAsync();

                appRequest.App = app;

                // Handle approval workflow or auto-approve
                if (app.RequiresApproval)
                {
                    await _approvalService.InitializeWorkflowAsync(appRequest);
                }
                else
                {
                    appRequest.Status = RequestStatus.Approved;
                    appRequest.ReviewedDate = DateTime.UtcNow;

                    if (!string.IsNullOrEmpty(app.TargetGroupId))
                    {
                        // Always adds the user, never a device; a false result records the request
                        // as Failed yet still counts it in succeeded below, because "succeeded"
                        // here means a request row was created.
                        var success = await _azureADService.AddUserToGroupAsync(targetUserId, app.TargetGroupId);
                        appRequest.Status = success ? RequestStatus.Completed : RequestStatus.Failed;
                        appRequest.CompletedDate = DateTime.UtcNow;

                        if (success && !string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
                        {
                            appRequest.InstallStatus = InstallStatus.PendingInstall;
                        }
                    }
                    else
                    {
                        appRequest.Status = RequestStatus.Completed;
                        appRequest.CompletedDate = DateTime.UtcNow;

                        if (!string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
                        {
                            appRequest.InstallStatus = InstallStatus.PendingInstall;
                        }
                    }

                    // Persists the auto-approval outcome for this app only, before moving to the
                    // next one.
                    await _dbContext.SaveChangesAsync();
                }

                // Send notification
                await _notificationService.SendRequestSubmittedNotificationAsync(appRequest);

                // Log audit entry
                var auditDetails = isOnBehalfRequest
                    ? $"Bulk request on behalf of {targetUserEmail}"
                    : $"Bulk request for {app.DisplayName}";
                // One audit entry per created request; skipped, pending and failed apps produce
                // none.
                await _auditService.LogAsync(userId, userEmail, "Request.Created", "Request", appRequest.Id, auditDetails, GetClientIpAddress());

                succeeded.Add(new BulkRequestAppResult(appId, app.DisplayName, appRequest.Id));
            }

            _logger.LogInformation("Bulk request completed by {UserId}: {Succeeded} succeeded, {AlreadyHasAccess} already had access, {Pending} pending, {Failed} failed",
                userId, succeeded.Count, alreadyHasAccess.Count, pendingRequest.Count, failed.Count);

            // The summary message counts only created requests; example: 5 distinct apps with 2
            // already accessible, 1 pending and 2 created gives "2 request(s) submitted
            // successfully".
            var result = new BulkRequestResult(
                succeeded,
                alreadyHasAccess,
                pendingRequest,
                failed,
                $"{succeeded.Count} request(s) submitted successfully"
            );

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating bulk request");
            return StatusCode(500, new { error = "Error creating bulk requests" });
        }
    }

    /// <summary>
    /// Gets a specific request.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetRequest(string id)
    {
        try
        {
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId)) return Unauthorized();

            // Loads the app and approvals before authorization, so a missing ID returns 404 to any
            // caller while an existing one may return 403.
            var request = await _dbContext.AppRequests
                .Include(r => r.App)
                .Include(r => r.Approvals)
                .FirstOrDefaultAsync(r => r.Id == id);

            if (request == null)
            {
                return NotFound();
            }

            // Only allow the requester or admins to view the request
            if (request.UserId != userId && !await IsAdminOrApproverAsync())
            {
                // Only the submitter passes the ownership test; an on-behalf target is not the
                // submitter, so viewing requires admin or approver group membership. The group
                // check runs only when the caller is not the owner.
                return StatusCode(403, new { error = "You do not have permission to view this request." });
            }

            return Ok(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving request {RequestId}", id);
            return StatusCode(500, new { error = "Error retrieving request" });
        }
    }

    /// <summary>
    /// Approves a request.
    /// </summary>
    [HttpPost("{id}/approve")]
    public async Task<IActionResult> ApproveRequest(string id, [FromBody] ApprovalDecisionDto? decision = null)
    {
        try
        {
            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userName = GetUserName();

            if (string.IsNullOrEmpty(userId)) return Unauthorized();

            // Verify user can approve this request (either as assigned approver or as admin)
            if (!await _approvalService.CanUserApproveAsync(id, userId))
            {
                // Also allow approval if user is an admin
                if (!await IsAdminOrApproverAsync())
                {
                    return StatusCode(403, new { error = "You do not have permission to approve this request." });
                }
            }

            // Reached either as an assigned approver or, failing that, as a member of the admin or
            // approver group. Missing email or name become placeholder strings; comments are
            // optional and null when no body is sent.
            var result = await _approvalService.ProcessApprovalAsync(
                id,
                userId,
                userEmail ?? "unknown",
                userName ?? "Unknown User",
                true,
                decision?.Comments);

            if (!result.Success)
            {
                return BadRequest(new { error = result.Message });
            }

            // Log audit entry
            await _auditService.LogAsync(userId, userEmail ?? "unknown", "Request.Approved", "Request", id, decision?.Comments, GetClientIpAddress());

            // The audit entry is written only after the approval service reports success, so
            // refused decisions leave no audit trail beyond the service's own behaviour.
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error approving request {RequestId}", id);
            return StatusCode(500, new { error = "Error approving request" });
        }
    }

    /// <summary>
    /// Rejects a request.
    /// </summary>
    [HttpPost("{id}/reject")]
    public async Task<IActionResult> RejectRequest(string id, [FromBody] ApprovalDecisionDto decision)
    {
        try
        {
            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userName = GetUserName();

            if (string.IsNullOrEmpty(userId)) return Unauthorized();

            // Verify user can approve (reject) this request
            if (!await _approvalService.CanUserApproveAsync(id, userId))
            {
                if (!await IsAdminOrApproverAsync())
                {
                    return StatusCode(403, new { error = "You do not have permission to reject this request." });
                }
            }

            // Authorization is checked before this, so an unauthorized caller gets 403 even with
            // an empty reason, while an authorized one must give a non-blank reason.
            if (string.IsNullOrWhiteSpace(decision.Comments))
            {
                return BadRequest(new { error = "Rejection reason is required" });
            }

            // The same service call as approval with the decision flag false; the reason doubles
            // as the decision comment and, below, as the audit detail.
            var result = await _approvalService.ProcessApprovalAsync(
                id,
                userId,
                userEmail ?? "unknown",
                userName ?? "Unknown User",
                false,
                decision.Comments);

            if (!result.Success)
            {
                return BadRequest(new { error = result.Message });
            }

            // Log audit entry
            await _auditService.LogAsync(userId, userEmail ?? "unknown", "Request.Rejected", "Request", id, $"Reason: {decision.Comments}", GetClientIpAddress());

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error rejecting request {RequestId}", id);
            return StatusCode(500, new { error = "Error rejecting request" });
        }
    }

    /// <summary>
    /// Retries a failed request (admin only).
    /// </summary>
    [HttpPost("{id}/retry")]
    public async Task<IActionResult> RetryRequest(string id)
    {
        try
        {
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId)) return Unauthorized();

            // Retrying is gated on group membership only; unlike approval, the assigned-approver
            // check is not consulted.
            if (!await IsAdminOrApproverAsync())
            {
                return StatusCode(403, new { error = "Only administrators can retry failed requests." });
            }

            var request = await _dbContext.AppRequests
                .Include(r => r.App)
                .FirstOrDefaultAsync(r => r.Id == id);

            if (request == null)
            {
                return NotFound(new { error = "Request not found" });
            }

            // Only Failed requests qualify, which the auto-approval paths produce when a group add
            // returns false.
            if (request.Status != RequestStatus.Failed)
            {
                return BadRequest(new { error = "Only failed requests can be retried" });
            }

            // The target is the on-behalf user when one was recorded, otherwise the submitter,
            // matching how the original assignment chose its user.
            var app = request.App;
            if (app == null)
            {
                return BadRequest(new { error = "Associated app not found" });
            }

            // Determine targetUserId based on on-behalf or requester
            var targetUserId = request.RequestedOnBehalfOfUserId ?? request.UserId;

            // If app doesn't have a target group, mark as completed (direct Intune assignment)
            if (string.IsNullOrEmpty(app.TargetGroupId))
            {
                // With no target group there is nothing to retry in the directory, so the request
                // is completed outright and flagged for install under the same prefix rule as
                // creation.
                request.Status = RequestStatus.Completed;
                request.CompletedDate = DateTime.UtcNow;

                // Mark for background processing if Win32 app without group
                if (!string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
                {
                    request.InstallStatus = InstallStatus.PendingInstall;
                }

                await _dbContext.SaveChangesAsync();

                _logger.LogInformation("Request {RequestId} marked as completed (no target group configured)", id);
                return Ok(new { success = true, message = "Request completed (no group assignment needed)" });
            }

            // Retry based on assignment type
            bool success;
            // The same device-versus-user choice as CreateRequest: a device ID on a
            // device-assigned app selects the device add; otherwise the target user is added.
            if (app.AssignmentType == AssignmentType.Device && !string.IsNullOrEmpty(request.DeviceId))
            {
                // Device assignment: add device to group instead of user
                _logger.LogInformation("Retrying device {DeviceId} addition to group {GroupId} for request {RequestId}",
                    request.DeviceId, app.TargetGroupId, id);
                success = await _azureADService.AddDeviceToGroupAsync(request.DeviceId, app.TargetGroupId);
            }
            else
            {
                // User assignment: add target user to group
                _logger.LogInformation("Retrying user {UserId} addition to group {GroupId} for request {RequestId}",
                    targetUserId, app.TargetGroupId, id);
                success = await _azureADService.AddUserToGroupAsync(targetUserId, app.TargetGroupId);
            }

            // Success completes the request and may queue the install; the saves in this method
            // are the only ones, so a failed retry changes nothing in the database.
            if (success)
            {
                request.Status = RequestStatus.Completed;
                request.CompletedDate = DateTime.UtcNow;

                // Mark for background processing if Win32 app
                if (!string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
                {
                    request.InstallStatus = InstallStatus.PendingInstall;
                }

                await _dbContext.SaveChangesAsync();

                _logger.LogInformation("Request {RequestId} completed successfully on retry", id);
                return Ok(new { success = true, message = "Request completed successfully" });
            }
            else
            {
                _logger.LogWarning("Request {RequestId} retry failed - could not add to group", id);
                // A failed retry is still a 200 with success false, and the request stays Failed
                // so it can be retried again.
                return Ok(new { success = false, message = "Failed to add to group. Check the logs for details." });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrying request {RequestId}", id);
            return StatusCode(500, new { error = "Error retrying request" });
        }
    }

    /// <summary>
    /// Cancels a pending request.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> CancelRequest(string id)
    {
        try
        {
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId)) return Unauthorized();

            // FindAsync loads no navigation properties; approvals are fetched separately below
            // because they must be removed explicitly.
            var request = await _dbContext.AppRequests.FindAsync(id);
            if (request == null)
            {
                return NotFound();
            }

            // Check if user owns this request
            if (request.UserId != userId)
            {
                // Only the submitter may cancel; an on-behalf target or an admin gets 403 here.
                return StatusCode(403, new { error = "You can only cancel your own requests." });
            }

            // Once a request leaves Pending it cannot be cancelled, so approved, completed or
            // failed requests and their approvals stay in place.
            if (request.Status != RequestStatus.Pending)
            {
                return BadRequest(new { error = "Only pending requests can be cancelled" });
            }

            // Remove related approvals
            var approvals = await _dbContext.RequestApprovals
                .Where(a => a.RequestId == id)
                .ToListAsync();
            // Approval rows are removed in the same save as the request, so either both disappear
            // or neither does.
            _dbContext.RequestApprovals.RemoveRange(approvals);

            // Cancellation deletes the request outright rather than recording a cancelled status,
            // so it no longer appears in any listing or duplicate check.
            _dbContext.AppRequests.Remove(request);
            await _dbContext.SaveChangesAsync();

            return Ok(new { message = "Request cancelled" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling request {RequestId}", id);
            return StatusCode(500, new { error = "Error cancelling request" });
        }
    }
}
