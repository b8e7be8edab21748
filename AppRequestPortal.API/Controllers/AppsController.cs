/*
 * Serves the portal's app catalogue from AppDbContext and drives the matching Intune and Azure AD
 * changes when admins edit apps. Read endpoints build EF Core queries over Apps, and they hide
 * invisible or unsupported apps unless the caller is an admin who asked for them. Write endpoints
 * follow one pattern: check IsAdminAsync, load the tracked App with FindAsync, change its
 * properties, then persist with one SaveChangesAsync call. Visibility changes and deletion call
 * the Intune and Azure AD services before the database is saved, so remote groups and assignments
 * are created or removed first. Most endpoints catch every exception, log it and return a 500 JSON
 * message; the access check returns false instead.
 */
using AppRequestPortal.API.Constants;
using AppRequestPortal.API.DTOs;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Class-level Authorize means every action needs an authenticated caller. Admin rights are not
/// expressed as a policy here; each admin-only action calls IsAdminAsync itself and returns 403
/// when it is false.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class AppsController : ControllerBase
{
    /// <summary>
    /// Services come from dependency injection. App and AppRequest rows are read and written
    /// directly through _dbContext, while group, assignment, settings and license work goes through
    /// the service interfaces.
    /// </summary>
    private readonly IIntuneService _intuneService;
    private readonly IAzureADService _azureADService;
    private readonly IPortalSettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AppsController> _logger;
    /// <summary>
    /// Entities loaded through this context are tracked, so assigning their properties and then
    /// calling SaveChangesAsync is enough to persist an update, without an explicit Update call.
    /// </summary>
    private readonly AppDbContext _dbContext;

    public AppsController(
        IIntuneService intuneService,
        IAzureADService azureADService,
        IPortalSettingsService settingsService,
        ILicenseService licenseService,
        IConfiguration configuration,
        ILogger<AppsController> logger,
        AppDbContext dbContext)
    {
        _intuneService = intuneService;
        _azureADService = azureADService;
        _settingsService = settingsService;
        _licenseService = licenseService;
        _configuration = configuration;
        _logger = logger;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Resolves the caller's directory object id by trying three claims in order: the short "oid"
    /// claim, the full object-identifier claim URI used when claim types are mapped, and
    /// NameIdentifier. It returns null when none is present, and callers treat null or empty as "no
    /// user".
    /// </summary>
    private string? GetUserId()
    {
        return User.FindFirstValue("oid") ??
               User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ??
               User.FindFirstValue(ClaimTypes.NameIdentifier);
    }

    /// <summary>
    /// Nothing is cached, so each call reads the portal settings and, when a group is configured,
    /// makes a group-membership lookup. Endpoints that call it more than once per request repeat
    /// that work.
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        // Get admin group ID: first from database settings, then fall back to config
        var settings = await _settingsService.GetSettingsAsync();
        // A database value wins over configuration. An empty string counts as unset because of the
        // IsNullOrEmpty check that follows.
        var adminGroupId = settings.AdminGroupId;

        // Fall back to configuration if not set in database
        if (string.IsNullOrEmpty(adminGroupId))
        {
            // Read only when the database setting is null or empty.
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }

        // If no admin group is configured, nobody is an admin
        if (string.IsNullOrEmpty(adminGroupId))
        {
            // With no group configured anywhere, the result is false for everyone, so all
            // admin-only endpoints return 403.
            return false;
        }

        var userId = GetUserId();
        if (string.IsNullOrEmpty(userId))
        {
            // A caller without an id claim is never an admin, even when a group is configured.
            return false;
        }

        // Check if user is a member of the admin group
        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>
    /// Returns the whole catalogue without paging. Hidden and unsupported apps appear only when the
    /// caller is an admin and includeHidden is true; for example, an admin with includeHidden=false
    /// gets the same filtered list as an ordinary user.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetApps([FromQuery] bool includeHidden = false)
    {
        try
        {
            var isAdmin = await IsAdminAsync();

            // AsQueryable lets the optional Where compose into one SQL query that runs at
            // ToListAsync.
            var appsQuery = _dbContext.Apps.AsQueryable();

            // Filter out invisible apps for non-admins or when includeHidden is false
            // Also filter out unsupported app types (internal Intune apps)
            if (!isAdmin || !includeHidden)
            {
                // One predicate drops both hidden rows and rows whose type is not supported. An
                // app must be visible and supported to be listed.
                appsQuery = appsQuery.Where(a => a.IsVisible && a.IsSupportedAppType);
            }

            // Ordering is by Category and then DisplayName, the same as the default order of the
            // paginated endpoint.
            var apps = await appsQuery
                .OrderBy(a => a.Category)
                .ThenBy(a => a.DisplayName)
                .ToListAsync();

            // The App entities are serialised as they are, with no DTO mapping.
            return Ok(apps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving apps");
            // The client gets a generic message; details go only to the log.
            return StatusCode(500, new { message = "Error retrieving apps" });
        }
    }

    /// <summary>
    /// Filters are applied in this order: visibility, search text, category, platform. The count is
    /// then taken, and sorting and paging follow. SortBy is matched case-insensitively against
    /// name, category, platform and dateadded. Any other value, including null, gives Category then
    /// DisplayName ascending, and SortDescending is ignored in that case. A DisplayName tie-breaker
    /// is added only for the category and platform sorts, and it is always ascending.
    /// </summary>
    [HttpGet("paginated")]
    public async Task<IActionResult> GetAppsPaginated([FromQuery] AppListQuery query)
    {
        try
        {
            // The admin flag matters here only together with IncludeHidden, just as in GetApps.
            var isAdmin = await IsAdminAsync();

            var appsQuery = _dbContext.Apps.AsQueryable();

            // Filter out invisible apps for non-admins or when includeHidden is false
            // Also filter out unsupported app types (internal Intune apps)
            if (!isAdmin || !query.IncludeHidden)
            {
                appsQuery = appsQuery.Where(a => a.IsVisible && a.IsSupportedAppType);
            }

            // Apply search filter
            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                // Both sides are lower-cased so the substring match ignores case in the generated
                // SQL. Description and Publisher are null-guarded because they may be empty, while
                // DisplayName is matched directly.
                var searchLower = query.Search.ToLower();
                appsQuery = appsQuery.Where(a =>
                    a.DisplayName.ToLower().Contains(searchLower) ||
                    (a.Description != null && a.Description.ToLower().Contains(searchLower)) ||
                    (a.Publisher != null && a.Publisher.ToLower().Contains(searchLower)));
            }

            // Apply category filter
            if (!string.IsNullOrWhiteSpace(query.Category) && query.Category != "all")
            {
                // The value "all" means no category filter. Any other value must match Category
                // exactly, including its case.
                appsQuery = appsQuery.Where(a => a.Category == query.Category);
            }

            // Apply platform filter
            if (!string.IsNullOrWhiteSpace(query.Platform) && query.Platform != "all")
            {
                // Parsing ignores case, so "windows" and "Windows" pick the same enum member. An
                // unparsable value leaves the list unfiltered instead of returning an error.
                if (Enum.TryParse<AppPlatform>(query.Platform, true, out var platform))
                {
                    // The parsed enum value is captured in the lambda and compared as the Platform
                    // column value.
                    appsQuery = appsQuery.Where(a => a.Platform == platform);
                }
            }

            // Get total count before pagination
            var totalCount = await appsQuery.CountAsync();

            // Apply sorting
            appsQuery = query.SortBy?.ToLower() switch
            {
                "name" => query.SortDescending
                    ? appsQuery.OrderByDescending(a => a.DisplayName)
                    : appsQuery.OrderBy(a => a.DisplayName),
                "category" => query.SortDescending
                    ? appsQuery.OrderByDescending(a => a.Category).ThenBy(a => a.DisplayName)
                    : appsQuery.OrderBy(a => a.Category).ThenBy(a => a.DisplayName),
                "platform" => query.SortDescending
                    ? appsQuery.OrderByDescending(a => a.Platform).ThenBy(a => a.DisplayName)
                    : appsQuery.OrderBy(a => a.Platform).ThenBy(a => a.DisplayName),
                "dateadded" => query.SortDescending
                    ? appsQuery.OrderByDescending(a => a.CreatedDate)
                    : appsQuery.OrderBy(a => a.CreatedDate),
                _ => appsQuery.OrderBy(a => a.Category).ThenBy(a => a.DisplayName)
            };

            // Apply pagination
            var page = Math.Max(1, query.Page);
            // TotalCount was taken before sorting and paging, so it reflects every filtered row.
            // Page is raised to at least 1 and PageSize is clamped to 1..100; for example Page=0
            // and PageSize=500 become page 1 of size 100.
            var pageSize = Math.Clamp(query.PageSize, 1, 100);
            // Worked value: page 3 with pageSize 20 skips 40 rows. A page past the end gives an
            // empty Items list while TotalCount still holds the full count.
            var skip = (page - 1) * pageSize;

            // Skip and Take run after OrderBy, so pages are cut from the sorted sequence in the
            // database.
            var apps = await appsQuery
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync();

            // The clamped Page and PageSize are returned instead of the requested ones, so the
            // client can work out page counts from the values actually used.
            var result = new PaginatedResult<App>
            {
                Items = apps,
                TotalCount = totalCount,
                Page = page,
                PageSize = pageSize
            };

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving paginated apps");
            return StatusCode(500, new { message = "Error retrieving apps" });
        }
    }

    /// <summary>
    /// Admin-only full listing: no visibility or app-type filter. Each app's ApprovalWorkflow and
    /// its Stages are eager-loaded.
    /// </summary>
    [HttpGet("admin")]
    public async Task<IActionResult> GetAllAppsForAdmin()
    {
        try
        {
            // A non-admin gets 403 here, whereas the public list simply filters.
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to access the admin app list. Admin access is required." });
            }

            // Admin gets all apps including hidden ones, including approval workflows
            var apps = await _dbContext.Apps
                .Include(a => a.ApprovalWorkflow)
                    .ThenInclude(w => w!.Stages)
                .OrderBy(a => a.Category)
                .ThenBy(a => a.DisplayName)
                .ToListAsync();

            return Ok(apps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving apps for admin");
            return StatusCode(500, new { message = "Error retrieving apps" });
        }
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetApp(string id)
    {
        try
        {
            // FindAsync looks up by primary key. EF Core checks entities already tracked by the
            // context before it queries the database.
            var app = await _dbContext.Apps.FindAsync(id);

            if (app == null)
            {
                return NotFound();
            }

            // Check visibility for non-admins
            if (!app.IsVisible)
            {
                // The admin lookup runs only for hidden apps. A non-admin asking for a hidden app
                // gets the same 404 as for a missing id, so the response does not reveal that the
                // app exists.
                var isAdmin = await IsAdminAsync();
                if (!isAdmin)
                {
                    return NotFound();
                }
            }

            // Visible apps are returned to any authenticated caller. Only IsVisible is checked on
            // this path.
            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving app {AppId}", id);
            return StatusCode(500, new { message = "Error retrieving app" });
        }
    }

    /// <summary>
    /// Access means the caller is a member of the app's TargetGroupId. No admin check applies, and
    /// the caller can only ask about themselves.
    /// </summary>
    [HttpGet("{id}/check-access")]
    public async Task<IActionResult> CheckAccess(string id)
    {
        try
        {
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId))
            {
                // A token without any of the id claims gets 401 here instead of a false result.
                return Unauthorized();
            }

            // A missing app still returns 404 rather than hasAccess false.
            var app = await _dbContext.Apps.FindAsync(id);

            if (app == null)
            {
                return NotFound();
            }

            // If no group assigned, no access
            if (string.IsNullOrEmpty(app.TargetGroupId))
            {
                // An app without a target group grants no one access.
                return Ok(new { hasAccess = false });
            }

            // Check if user is a member of the target group
            var hasAccess = await _azureADService.IsUserInGroupAsync(userId, app.TargetGroupId);

            // Membership is decided by the Azure AD service for the caller's own id.
            return Ok(new { hasAccess });
        }
        catch (Exception ex)
        {
            // Any exception, including a failed directory lookup, becomes 200 with hasAccess
            // false. Clients therefore cannot tell an error from a real denial.
            _logger.LogError(ex, "Error checking access for app {AppId}", id);
            // Return false instead of error for access checks
            return Ok(new { hasAccess = false });
        }
    }

    /// <summary>
    /// Admin-only. It runs the Intune catalogue sync, then refreshes the managed device count and
    /// validates the license. Only the sync itself can turn the response into an error.
    /// </summary>
    [HttpPost("sync")]
    public async Task<IActionResult> SyncApps([FromQuery] bool full = false)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to sync apps. Admin access is required." });
            }

            // The full flag is passed straight to the Intune service. If the sync throws, the
            // outer catch returns 500, and the device-count and license steps are skipped.
            var syncResult = await _intuneService.SyncAppsFromIntuneAsync(full);

            // Also update the managed device count
            int deviceCount = 0;
            try
            {
                // This step is best effort. On failure deviceCount stays 0, and that 0 is what the
                // response reports.
                deviceCount = await _licenseService.UpdateDeviceCountAsync();
                _logger.LogInformation("Updated managed device count to {Count} during sync", deviceCount);
            }
            catch (Exception deviceEx)
            {
                _logger.LogWarning(deviceEx, "Failed to update device count during sync, continuing...");
            }

            // Also validate/update license status
            try
            {
                // License validation is also best effort. A failure is logged as a warning and the
                // sync still reports success.
                await _licenseService.ValidateLicenseAsync();
            }
            catch (Exception licenseEx)
            {
                _logger.LogWarning(licenseEx, "Failed to validate license during sync, continuing...");
            }

            // syncedCount is the length of SyncedApps, and the full SyncedApps list is included in
            // the body next to the added, updated and removed counters.
            return Ok(new
            {
                success = true,
                syncedCount = syncResult.SyncedApps.Count,
                added = syncResult.Added,
                updated = syncResult.Updated,
                removed = syncResult.Removed,
                isFullSync = syncResult.IsFullSync,
                message = $"Apps synchronized successfully ({syncResult.Added} added, {syncResult.Updated} updated, {syncResult.Removed} removed)",
                managedDeviceCount = deviceCount,
                apps = syncResult.SyncedApps
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing apps from Intune");
            return StatusCode(500, new { message = "Error syncing apps. Check application logs for details." });
        }
    }

    /// <summary>
    /// Changes only the visibility flag, but drives side effects when the value actually changes.
    /// Going from hidden to visible creates a security group and an Intune assignment when the app
    /// lacks them. Going from visible to hidden with DeleteDeployment removes both. Every change is
    /// saved in one SaveChangesAsync at the end.
    /// </summary>
    [HttpPatch("{id}/visibility")]
    public async Task<IActionResult> UpdateVisibility(string id, [FromBody] UpdateVisibilityRequest request)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update app visibility. Admin access is required." });
            }

            // This is the tracked entity that receives the group and assignment ids as well as the
            // flag.
            var app = await _dbContext.Apps.FindAsync(id);

            if (app == null)
            {
                return NotFound();
            }

            // Cannot hide an app that requires approval (approval must be disabled first)
            if (!request.IsVisible && app.IsVisible && app.RequiresApproval)
            {
                // The guard applies only when a visible app would become hidden. A request that
                // sets an already hidden app to hidden passes and just saves.
                return BadRequest(new { message = "Cannot hide an app that requires approval. Please disable approval first." });
            }

            // If making the app visible
            if (request.IsVisible && !app.IsVisible)
            {
                // Check if app type is supported
                if (!app.IsSupportedAppType)
                {
                    // Unsupported types are rejected only on the hidden-to-visible transition. The
                    // response carries the type and platform so the client can explain the
                    // refusal.
                    return BadRequest(new {
                        message = $"This app type ({app.IntuneAppType}) is not supported for self-service deployment.",
                        appType = app.IntuneAppType,
                        platform = app.Platform.ToString()
                    });
                }

                // The prefix "AppStore-" is used when settings or GroupNamePrefix is null.
                var settings = await _settingsService.GetSettingsAsync();
                var groupPrefix = settings?.GroupNamePrefix ?? "AppStore-";

                // Create a security group if one doesn't exist
                if (string.IsNullOrEmpty(app.TargetGroupId))
                {
                    // A group is created only when the app has no TargetGroupId, so an existing
                    // group is reused. The service builds the group from the prefix together with
                    // the app's name, architecture, locale and version.
                    var groupResult = await _azureADService.CreateSecurityGroupAsync(
                        app.DisplayName,
                        groupPrefix,
                        app.Architecture,
                        app.Locale,
                        app.Version);

                    if (!groupResult.Success)
                    {
                        // This returns before SaveChangesAsync, so the app stays hidden in the
                        // database and no group id is stored.
                        return StatusCode(500, new { message = "Failed to create security group: " + groupResult.ErrorMessage });
                    }

                    // The new group id and name are set on the tracked entity and persisted with
                    // IsVisible by the final save.
                    app.TargetGroupId = groupResult.GroupId;
                    app.TargetGroupName = groupResult.GroupName;
                    _logger.LogInformation("Created security group {GroupId} ({GroupName}) for app {AppId}",
                        groupResult.GroupId, groupResult.GroupName, app.Id);
                }

                // Create Intune assignment if one doesn't exist
                if (string.IsNullOrEmpty(app.IntuneAssignmentId) && !string.IsNullOrEmpty(app.TargetGroupId))
                {
                    // This needs a target group, either just created or one that already existed,
                    // and runs only when no assignment id is stored.
                    var assignmentResult = await _intuneService.CreateAppAssignmentAsync(
                        app.IntuneAppId,
                        app.TargetGroupId,
                        app.AssignmentType,
                        app);

                    if (!assignmentResult.Success)
                    {
                        // On failure IntuneAssignmentId stays null while the app still becomes
                        // visible. A new attempt happens only on a later hidden-to-visible
                        // transition, because this block runs only when the app was hidden.
                        _logger.LogWarning("Failed to create Intune assignment for app {AppId}: {Error}",
                            app.Id, assignmentResult.ErrorMessage);
                        // Don't fail the whole operation, just log the warning
                    }
                    else
                    {
                        app.IntuneAssignmentId = assignmentResult.AssignmentId;
                        _logger.LogInformation("Created Intune assignment {AssignmentId} for app {AppId}",
                            assignmentResult.AssignmentId, app.Id);
                    }
                }
            }

            // If making the app hidden and delete deployment is requested
            if (!request.IsVisible && app.IsVisible && request.DeleteDeployment)
            {
                // Runs only on a real visible-to-hidden change when DeleteDeployment is true.
                // Hiding without that flag keeps the group and the assignment.
                _logger.LogInformation("Deleting deployment for app {AppId} ({AppName})", app.Id, app.DisplayName);

                // Delete the Intune assignment
                if (!string.IsNullOrEmpty(app.IntuneAssignmentId) && !string.IsNullOrEmpty(app.IntuneAppId))
                {
                    // Each remote deletion has its own try. A failure in one does not stop the
                    // other deletions or the save of the new visibility.
                    try
                    {
                        // A false return and an exception are logged at different levels, but both
                        // let the operation continue.
                        var deleted = await _intuneService.DeleteAppAssignmentAsync(app.IntuneAppId, app.IntuneAssignmentId);
                        if (deleted)
                        {
                            _logger.LogInformation("Deleted Intune assignment {AssignmentId} for app {AppId}", app.IntuneAssignmentId, app.Id);
                        }
                        else
                        {
                            _logger.LogWarning("Failed to delete Intune assignment {AssignmentId} for app {AppId}", app.IntuneAssignmentId, app.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error deleting Intune assignment {AssignmentId} for app {AppId}", app.IntuneAssignmentId, app.Id);
                    }
                }

                // Delete the security group
                if (!string.IsNullOrEmpty(app.TargetGroupId))
                {
                    try
                    {
                        // The group is deleted even when the assignment deletion failed or was
                        // skipped.
                        var deleted = await _azureADService.DeleteGroupAsync(app.TargetGroupId);
                        if (deleted)
                        {
                            _logger.LogInformation("Deleted security group {GroupId} ({GroupName}) for app {AppId}", app.TargetGroupId, app.TargetGroupName, app.Id);
                        }
                        else
                        {
                            _logger.LogWarning("Failed to delete security group {GroupId} for app {AppId}", app.TargetGroupId, app.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error deleting security group {GroupId} for app {AppId}", app.TargetGroupId, app.Id);
                    }
                }

                // Clear the Intune-related fields
                app.IntuneAssignmentId = null;
                // The ids are cleared whether or not the remote deletions succeeded, so the portal
                // no longer tracks them after this request.
                app.TargetGroupId = null;
                app.TargetGroupName = null;
            }

            // The flag is set only after all side effects, so one save commits the new flag
            // together with any new or cleared group and assignment ids.
            app.IsVisible = request.IsVisible;
            await _dbContext.SaveChangesAsync();

            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating visibility for app {AppId}", id);
            return StatusCode(500, new { message = "Error updating app visibility. Check application logs for details." });
        }
    }

    /// <summary>
    /// Admin-only removal that goes further than hiding. It deletes the assignment, optionally the
    /// group (deleteGroup defaults to true), then the Intune app, then all of this app's requests,
    /// and finally the portal row.
    /// </summary>
    [HttpDelete("{id}/intune")]
    public async Task<IActionResult> DeleteFromIntune(string id, [FromQuery] bool deleteGroup = true)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            var app = await _dbContext.Apps.FindAsync(id);
            if (app == null)
            {
                return NotFound();
            }

            // Apps with no Intune id are refused, so this endpoint never removes a row that exists
            // only in the portal.
            if (string.IsNullOrEmpty(app.IntuneAppId))
            {
                return BadRequest(new { message = "This app is not published to Intune" });
            }

            // Name and Intune id are copied to locals and used by the later log entry and response
            // messages.
            var appName = app.DisplayName;
            var intuneAppId = app.IntuneAppId;
            // Only a failed Intune app deletion is recorded here. Assignment and group failures
            // are only logged.
            var errors = new List<string>();

            // Step 1: Delete the Intune assignment first (if exists)
            if (!string.IsNullOrEmpty(app.IntuneAssignmentId))
            {
                try
                {
                    // The boolean result is not checked; only exceptions are logged, as warnings.
                    await _intuneService.DeleteAppAssignmentAsync(intuneAppId, app.IntuneAssignmentId);
                    _logger.LogInformation("Deleted Intune assignment {AssignmentId} for app {AppId}", app.IntuneAssignmentId, id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not delete assignment (may already be removed)");
                    // Continue - assignment might already be deleted
                }
            }

            // Step 2: Delete the security group (optional)
            if (deleteGroup && !string.IsNullOrEmpty(app.TargetGroupId))
            {
                try
                {
                    // The group is removed only when deleteGroup is true and an id is stored.
                    // Passing deleteGroup=false leaves the group in the directory.
                    await _azureADService.DeleteGroupAsync(app.TargetGroupId);
                    _logger.LogInformation("Deleted security group {GroupId} for app {AppId}", app.TargetGroupId, id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not delete security group (may already be removed)");
                    // Continue - group might already be deleted
                }
            }

            // Step 3: Delete the app from Intune
            var deleted = await _intuneService.DeleteMobileAppAsync(intuneAppId);
            // A false result becomes a warning, and the portal-side deletion still goes ahead.
            if (!deleted)
            {
                errors.Add("Failed to delete the app from Intune. It may need to be removed manually.");
            }

            // Step 4: Delete all requests for this app (they're meaningless without the app)
            var requests = await _dbContext.AppRequests.Where(r => r.AppId == id).ToListAsync();
            // Requests and the app row are removed in the same SaveChangesAsync call, so both
            // deletions are persisted together.
            if (requests.Count > 0)
            {
                _dbContext.AppRequests.RemoveRange(requests);
                _logger.LogInformation("Deleted {Count} requests for app {AppId}", requests.Count, id);
            }

            // Step 5: Remove app from portal database
            _dbContext.Apps.Remove(app);
            // Commits the request and app removals queued on the context.
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Deleted app {AppId} ({AppName}) from portal and Intune. Intune app {IntuneAppId} deleted: {Deleted}, group deleted: {GroupDeleted}, requests deleted: {RequestCount}",
                id, appName, intuneAppId, deleted, deleteGroup, requests.Count);

            // Warnings still return 200, because the portal row is already gone.
            if (errors.Count > 0)
            {
                return Ok(new
                {
                    warnings = errors,
                    message = $"Deleted {appName} from portal but some Intune operations failed. Check warnings."
                });
            }

            return Ok(new { message = $"Successfully deleted {appName} from Intune and the portal." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting app {AppId}", id);
            return StatusCode(500, new { message = "Error deleting app" });
        }
    }

    /// <summary>
    /// Admin-only. It stores request.Cost as given; this method applies no range check.
    /// </summary>
    [HttpPatch("{id}/cost")]
    public async Task<IActionResult> UpdateCost(string id, [FromBody] UpdateCostRequest request)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update app cost. Admin access is required." });
            }

            var app = await _dbContext.Apps.FindAsync(id);

            if (app == null)
            {
                return NotFound();
            }

            app.Cost = request.Cost;
            await _dbContext.SaveChangesAsync();

            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating cost for app {AppId}", id);
            return StatusCode(500, new { message = "Error updating app cost" });
        }
    }

    /// <summary>
    /// Admin-only. It replaces AssignmentType as given. Existing Intune assignments are not touched
    /// here.
    /// </summary>
    [HttpPatch("{id}/assignment-type")]
    public async Task<IActionResult> UpdateAssignmentType(string id, [FromBody] UpdateAssignmentTypeRequest request)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update assignment type. Admin access is required." });
            }

            var app = await _dbContext.Apps.FindAsync(id);

            if (app == null)
            {
                return NotFound();
            }

            app.AssignmentType = request.AssignmentType;
            await _dbContext.SaveChangesAsync();

            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating assignment type for app {AppId}", id);
            return StatusCode(500, new { message = "Error updating app assignment type" });
        }
    }

    /// <summary>
    /// Admin-only. It stores the id and name as given, with no directory lookup. Unlike UpdateApp,
    /// empty strings are not turned into null.
    /// </summary>
    [HttpPatch("{id}/target-group")]
    public async Task<IActionResult> UpdateTargetGroup(string id, [FromBody] UpdateTargetGroupRequest request)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update target group. Admin access is required." });
            }

            var app = await _dbContext.Apps.FindAsync(id);

            if (app == null)
            {
                return NotFound();
            }

            app.TargetGroupId = request.TargetGroupId;
            app.TargetGroupName = request.TargetGroupName;
            await _dbContext.SaveChangesAsync();

            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating target group for app {AppId}", id);
            return StatusCode(500, new { message = "Error updating app target group" });
        }
    }

    /// <summary>
    /// Partial update: a null or absent field leaves the stored value alone. For string fields an
    /// empty string clears the value to null. Unlike UpdateVisibility, changing IsVisible here only
    /// changes the stored flag; no group or Intune assignment is created or removed. Any BadRequest
    /// returns before SaveChangesAsync, so this method saves none of the assignments made earlier
    /// in the request.
    /// </summary>
    [HttpPatch("{id}")]
    public async Task<IActionResult> UpdateApp(string id, [FromBody] UpdateAppRequest request)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update apps. Admin access is required." });
            }

            var app = await _dbContext.Apps.FindAsync(id);

            if (app == null)
            {
                return NotFound();
            }

            // Update visibility if provided
            if (request.IsVisible.HasValue)
            {
                // As in the visibility endpoint, an app that requires approval can't be hidden
                // unless this request also turns approval off
                if (!request.IsVisible.Value && app.IsVisible && app.RequiresApproval && request.RequiresApproval != false)
                {
                    // Worked cases for a visible app that requires approval: IsVisible=false with
                    // RequiresApproval absent is rejected; IsVisible=false with
                    // RequiresApproval=false passes and approval is turned off further down.
                    return BadRequest(new { message = "Cannot hide an app that requires approval. Please disable approval first." });
                }
                // IsVisible is assigned before the approval block, so the later !app.IsVisible
                // check sees the new value. For example, a hidden app sent IsVisible=true and
                // RequiresApproval=true passes both approval checks.
                app.IsVisible = request.IsVisible.Value;
            }

            // Update cost if provided
            if (request.Cost.HasValue)
            {
                // Cost is assigned without validation.
                app.Cost = request.Cost.Value;
            }

            // Update assignment type if provided
            if (request.AssignmentType.HasValue)
            {
                app.AssignmentType = request.AssignmentType.Value;
            }

            // Update target group if provided
            if (request.TargetGroupId != null)
            {
                // null leaves the value unchanged and "" clears it. The same convention applies to
                // the other optional strings below.
                app.TargetGroupId = string.IsNullOrEmpty(request.TargetGroupId) ? null : request.TargetGroupId;
            }
            if (request.TargetGroupName != null)
            {
                app.TargetGroupName = string.IsNullOrEmpty(request.TargetGroupName) ? null : request.TargetGroupName;
            }

            // Update approval requirement if provided
            if (request.RequiresApproval.HasValue)
            {
                // Validate: cannot enable approval for an invisible/hidden app
                if (request.RequiresApproval.Value && !app.IsVisible)
                {
                    // Check if request also makes it visible
                    if (!request.IsVisible.HasValue)
                    {
                        // This fires only when the app is hidden after the visibility step and the
                        // request did not set IsVisible. If the request set IsVisible to false,
                        // the next check rejects it instead.
                        return BadRequest(new { message = "Cannot enable approval for an app that is not visible. Please make the app visible first." });
                    }
                }

                // Validate: cannot enable approval for app that will be hidden
                if (request.RequiresApproval.Value && request.IsVisible.HasValue && !request.IsVisible.Value)
                {
                    // Rejects the combination of enabling approval and hiding in one request,
                    // whatever the current state.
                    return BadRequest(new { message = "Cannot enable approval while making the app hidden. Please make the app visible first." });
                }

                // Turning approval off needs no check and may be combined with hiding, as the
                // visibility guard above allows.
                app.RequiresApproval = request.RequiresApproval.Value;
            }

            // Update deployment options if provided
            if (request.InstallBehavior.HasValue)
            {
                // Here each deployment option is optional, unlike the deployment-options endpoint,
                // which replaces all of them together.
                app.InstallBehavior = request.InstallBehavior.Value;
            }
            if (request.DeviceRestartBehavior.HasValue)
            {
                app.DeviceRestartBehavior = request.DeviceRestartBehavior.Value;
            }
            if (request.EndUserNotification.HasValue)
            {
                app.EndUserNotification = request.EndUserNotification.Value;
            }
            if (request.AllowAvailableUninstall.HasValue)
            {
                app.AllowAvailableUninstall = request.AllowAvailableUninstall.Value;
            }

            // Update assignment filter if provided
            if (request.FilterId != null)
            {
                // null keeps the filter id and "" clears it. FilterName and FilterType are updated
                // independently, so a caller can change the id without changing the name.
                app.FilterId = string.IsNullOrEmpty(request.FilterId) ? null : request.FilterId;
            }
            if (request.FilterName != null)
            {
                app.FilterName = string.IsNullOrEmpty(request.FilterName) ? null : request.FilterName;
            }
            if (request.FilterType.HasValue)
            {
                app.FilterType = request.FilterType.Value;
            }

            // Update category if provided
            if (request.Category != null)
            {
                // "" clears the category. GetCategories lists only non-null values.
                app.Category = string.IsNullOrEmpty(request.Category) ? null : request.Category;
            }

            // Update user acknowledgment settings if provided
            if (request.RequiresAcknowledgment.HasValue)
            {
                app.RequiresAcknowledgment = request.RequiresAcknowledgment.Value;
            }
            if (request.AcknowledgmentText != null)
            {
                // "" clears the text. RequiresAcknowledgment is set separately, so the text can be
                // changed without changing the flag.
                app.AcknowledgmentText = string.IsNullOrEmpty(request.AcknowledgmentText) ? null : request.AcknowledgmentText;
            }

            // Update featured status if provided (push to Intune so end users can see it)
            if (request.IsFeatured.HasValue)
            {
                // The local flag is set before the Intune call, so it is saved even if pushing the
                // value to Intune fails.
                app.IsFeatured = request.IsFeatured.Value;
                try
                {
                    // The app's stored IntuneAppId is passed as it is; a failure is logged as a
                    // warning and does not fail the request.
                    await _intuneService.SetFeaturedAsync(app.IntuneAppId, request.IsFeatured.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to update featured status in Intune for app {AppId}. Local value saved.", id);
                }
            }

            // Update auto-deploy override if provided
            // Values: "true"/"always", "false"/"never", null/"default"
            if (request.AutoDeployOverride != null)
            {
                // Matching ignores case, so "Always" maps to true and "NEVER" to false. Any other
                // string, including "default" or "", maps to null.
                app.AutoDeployOverride = request.AutoDeployOverride.ToLowerInvariant() switch
                {
                    "true" or "always" => true,
                    "false" or "never" => false,
                    _ => null
                };
            }

            // One save persists every field changed above. Featured status is the only change
            // already pushed to Intune before this point.
            await _dbContext.SaveChangesAsync();
            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating app {AppId}", id);
            return StatusCode(500, new { message = "Error updating app" });
        }
    }

    /// <summary>
    /// Admin-only. All nine deployment and restart settings are replaced from the request together;
    /// there is no partial update.
    /// </summary>
    [HttpPatch("{id}/deployment-options")]
    public async Task<IActionResult> UpdateDeploymentOptions(string id, [FromBody] UpdateDeploymentOptionsRequest request)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update deployment options. Admin access is required." });
            }

            var app = await _dbContext.Apps.FindAsync(id);
            if (app == null)
            {
                return NotFound();
            }

            // Only Win32 apps have these deployment options
            var appType = app.IntuneAppType?.ToLowerInvariant() ?? "";
            // The check is a case-insensitive substring match, so any type containing "win32"
            // qualifies. A null type becomes "" and is rejected with "unknown" in the message.
            var isWin32App = appType.Contains("win32");

            if (!isWin32App)
            {
                return BadRequest(new { message = $"Deployment options are only available for Win32 apps. This app type is: {app.IntuneAppType ?? "unknown"}" });
            }

            // Update deployment options
            app.InstallBehavior = request.InstallBehavior;
            app.DeviceRestartBehavior = request.DeviceRestartBehavior;
            app.EndUserNotification = request.EndUserNotification;
            app.AllowAvailableUninstall = request.AllowAvailableUninstall;

            // Restart settings
            app.RestartGracePeriodEnabled = request.RestartGracePeriodEnabled;
            app.RestartGracePeriodMinutes = request.RestartGracePeriodMinutes;
            app.RestartCountdownMinutes = request.RestartCountdownMinutes;
            app.AllowSnoozeRestart = request.AllowSnoozeRestart;
            app.SnoozeDurationMinutes = request.SnoozeDurationMinutes;

            // Only the portal row is updated; this method makes no Intune call.
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Updated deployment options for app {AppId}: InstallBehavior={InstallBehavior}, DeviceRestart={DeviceRestart}, Notifications={Notifications}, RestartGracePeriod={RestartGracePeriod}",
                id,
                request.InstallBehavior,
                request.DeviceRestartBehavior,
                request.EndUserNotification,
                request.RestartGracePeriodEnabled);

            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating deployment options for app {AppId}", id);
            return StatusCode(500, new { message = "Error updating deployment options" });
        }
    }

    /// <summary>
    /// A caller may always see their own devices. Seeing another user's devices needs admin rights
    /// or membership in the request-on-behalf group from portal settings.
    /// </summary>
    [HttpGet("user/{userId}/devices")]
    public async Task<IActionResult> GetUserDevices(string userId)
    {
        try
        {
            // Another user's devices are shown only to those who may request apps on that user's
            // behalf: admins and members of the request-on-behalf group.
            var currentUserId = GetUserId();
            // Short-circuiting means the admin lookup runs only when the ids differ. If the caller
            // has no id claim, the ids differ, the admin check fails, and the 403 branch is
            // reached.
            if (userId != currentUserId && !await IsAdminAsync())
            {
                // Settings are read again here, separately from the read inside IsAdminAsync.
                var onBehalfGroupId = (await _settingsService.GetSettingsAsync()).RequestOnBehalfGroupId;
                // With no on-behalf group configured, only admins can view other users' devices.
                if (string.IsNullOrEmpty(currentUserId) || string.IsNullOrEmpty(onBehalfGroupId) ||
                    !await _azureADService.IsUserInGroupAsync(currentUserId, onBehalfGroupId))
                {
                    return StatusCode(403, new { message = "You do not have permission to view this user's devices." });
                }
            }

            // The Intune service returns the devices and the user's display name as a tuple, and
            // both are passed back in the body.
            var (devices, userName) = await _intuneService.GetUserDevicesWithDetailsAsync(userId);
            return Ok(new { devices, userName });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving devices for user {UserId}", userId);
            return StatusCode(500, new { message = "Error retrieving user devices" });
        }
    }

    /// <summary>
    /// Open to any authenticated user. Categories come from every app row, hidden ones included,
    /// deduplicated and sorted in the database.
    /// </summary>
    [HttpGet("categories")]
    public async Task<IActionResult> GetCategories()
    {
        try
        {
            var categories = await _dbContext.Apps
                .Where(a => a.Category != null)
                .Select(a => a.Category!)
                .Distinct()
                .OrderBy(c => c)
                .ToListAsync();

            return Ok(categories);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving categories");
            return StatusCode(500, new { message = "Error retrieving categories" });
        }
    }

    /// <summary>
    /// Admin-only. The optional platform string is passed to the Intune service unchanged; null
    /// asks for all filters.
    /// </summary>
    [HttpGet("filters")]
    public async Task<IActionResult> GetFilters([FromQuery] string? platform = null)
    {
        try
        {
            // Admin access only
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to view filters. Admin access is required." });
            }

            // Get filters matching the platform (if provided) or all filters
            var filters = await _intuneService.GetFiltersAsync(platform);
            return Ok(filters);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving filters");
            return StatusCode(500, new { message = "Error retrieving filters" });
        }
    }

    /// <summary>
    /// Admin-only. Checks run in this order: data present, content type allowed, base64 decodes,
    /// decoded size within the limit. The original base64 string and content type are then stored
    /// on the app.
    /// </summary>
    [HttpPut("{id}/icon")]
    public async Task<IActionResult> UploadIcon(string id, [FromBody] UploadIconRequest request)
    {
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update app icons. Admin access is required." });
            }

            var app = await _dbContext.Apps.FindAsync(id);
            if (app == null)
            {
                return NotFound();
            }

            // Validate the icon
            if (string.IsNullOrEmpty(request.IconBase64))
            {
                return BadRequest(new { message = "Icon data is required" });
            }

            // Validate content type
            var validContentTypes = new[] { "image/png", "image/jpeg", "image/gif", "image/webp", "image/svg+xml" };
            // The type is compared in lower case, so "IMAGE/PNG" passes, but it is stored in the
            // case the client sent.
            if (string.IsNullOrEmpty(request.ContentType) || !validContentTypes.Contains(request.ContentType.ToLowerInvariant()))
            {
                return BadRequest(new { message = "Invalid content type. Allowed types: PNG, JPEG, GIF, WebP, SVG" });
            }

            // Validate size of the decoded data (1MB limit)
            try
            {
                // The string is decoded only to measure and validate it. The decoded bytes are not
                // stored.
                var bytes = Convert.FromBase64String(request.IconBase64);
                // The limit applies to decoded bytes, so the base64 text accepted is about four
                // thirds of the limit in length.
                if (bytes.Length > HardeningOptions.MaxPackageIconUploadBytes)
                {
                    return BadRequest(new { message = "Icon file is too large. Maximum size is 1MB." });
                }
            }
            catch (FormatException)
            {
                // A FormatException from malformed base64 becomes 400 instead of reaching the
                // outer 500 handler.
                return BadRequest(new { message = "Invalid base64 data" });
            }

            // Save the icon
            app.IconBase64 = request.IconBase64;
            app.IconContentType = request.ContentType;
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Updated icon for app {AppId} ({AppName})", id, app.DisplayName);

            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading icon for app {AppId}", id);
            return StatusCode(500, new { message = "Error uploading icon" });
        }
    }

    [HttpDelete("{id}/icon")]
    public async Task<IActionResult> ResetIcon(string id)
    {
        try
        {
            // Admin-only, like the upload endpoint.
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to update app icons. Admin access is required." });
            }

            var app = await _dbContext.Apps.FindAsync(id);
            if (app == null)
            {
                return NotFound();
            }

            // Clear the icon to use category default
            app.IconBase64 = null;
            // The content type is cleared together with the data, so neither custom icon field
            // stays set after a reset.
            app.IconContentType = null;
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Reset icon to default for app {AppId} ({AppName})", id, app.DisplayName);

            return Ok(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting icon for app {AppId}", id);
            return StatusCode(500, new { message = "Error resetting icon" });
        }
    }

    /// <summary>
    /// Admin-only. Custom icons are loaded into memory and grouped by their exact base64 text, so
    /// apps that share an icon string appear as one entry.
    /// </summary>
    [HttpGet("icon-library")]
    public async Task<IActionResult> GetIconLibrary()
    {
        // Get all unique custom icons from apps with their app names, grouped by icon
        try
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required." });
            }

            // Only four columns are projected. Rows whose icon is null or empty are excluded in
            // SQL.
            var icons = await _dbContext.Apps
                .Where(a => a.IconBase64 != null && a.IconBase64 != "")
                .Select(a => new {
                    a.DisplayName,
                    a.Publisher,
                    a.IconBase64,
                    a.IconContentType
                })
                .ToListAsync();

            // Group by icon base64 and get distinct with app info
            var uniqueIcons = icons
                .GroupBy(a => a.IconBase64)
                .Select(g => new {
                    iconBase64 = g.Key,  // Use iconBase64 consistently
                    contentType = g.First().IconContentType ?? "image/png",
                    appName = g.First().DisplayName,
                    publisher = g.First().Publisher,
                    usageCount = g.Select(a => a.DisplayName).Distinct().Count(),
                    usedBy = g.Select(a => a.DisplayName).Distinct().Take(3).ToList()
                })
                .OrderBy(i => i.appName)
                .ToList();

            return Ok(uniqueIcons);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving icon library");
            return StatusCode(500, new { message = "Error retrieving icon library" });
        }
    }

    /// <summary>
    /// Rolls back a Line of Business app to its previous Intune version.
    /// This allows graceful recovery when a new version has issues - new installs
    /// will receive the previous version while existing installations remain unchanged.
    /// </summary>
    [HttpPost("{id}/rollback")]
    public async Task<IActionResult> RollbackInstallApp(string id)
    {
        var isAdmin = await IsAdminAsync();
        if (!isAdmin)
        {
            return StatusCode(403, new { message = "Admin access required." });
        }

        // The app is loaded before the history query, so an unknown id gets 404 before any history
        // is read.
        var app = await _dbContext.Apps.FindAsync(id);
        if (app == null)
        {
            return NotFound(new { message = "App not found." });
        }

        // Get the previous version from history
        var previousVersion = await _dbContext.Set<AppVersionHistory>()
            .Where(v => v.AppId == id && v.Status == VersionStatus.Archived && v.IntuneAppId != null)
            .OrderByDescending(v => v.RecordedAt)
            .FirstOrDefaultAsync();

        // With no archived row that has an Intune id, the app is left unchanged.
        if (previousVersion == null)
        {
            return BadRequest(new { message = "No previous version available for rollback." });
        }

        // Store current version info before rollback
        var currentVersion = app.Version;
        // The current version and Intune id are captured before being overwritten, for the log and
        // the response.
        var currentIntuneAppId = app.IntuneAppId;

        // Update app to point to the previous version
        app.IntuneAppId = previousVersion.IntuneAppId;
        app.Version = previousVersion.Version;
        // LastSyncDate is set to the rollback time in UTC.
        app.LastSyncDate = DateTime.UtcNow;

        // Mark the current versions as previous first
        var allVersions = await _dbContext.Set<AppVersionHistory>()
            .Where(v => v.AppId == id && v.Status == VersionStatus.Current)
            .ToListAsync();

        // Only rows marked Current are loaded, so the rollback target, which is Archived, is not
        // among them. After this loop and the next assignment, the target is the app's only
        // Current row.
        foreach (var v in allVersions)
        {
            v.Status = VersionStatus.Archived;
        }

        // Mark the rollback target as current
        previousVersion.Status = VersionStatus.Current;

        // The app's new Intune id and version, plus every status change, are saved in this single
        // call. Worked case: history v1 Archived and v2 Current becomes v1 Current and v2
        // Archived.
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation(
            "Install app {AppId} rolled back from {CurrentVersion} ({CurrentIntuneId}) to {PreviousVersion} ({PreviousIntuneId})",
            id, currentVersion, currentIntuneAppId, previousVersion.Version, previousVersion.IntuneAppId);

        // In the response, previousVersion is the version that was current before this call, and
        // newVersion is the one restored.
        return Ok(new
        {
            message = $"Rolled back from {currentVersion} to {previousVersion.Version}. New installs will now receive version {previousVersion.Version}.",
            previousVersion = currentVersion,
            newVersion = previousVersion.Version
        });
    }
}
