/*
 * Serves admin-only reporting endpoints over app requests: an install-status summary, per-app and
 * per-user reports, an ROI figure, user search and profile lookups, and CSV exports. Every action
 * first awaits IsAdminAsync, which reads the admin group id from portal settings or configuration
 * and asks the directory service whether the caller's object id belongs to it. Non-admins get a
 * 403 before any data is read. Report data comes from AppDbContext queries over AppRequests and
 * Apps, while profile details come from the directory service. The export actions build text in a
 * StringBuilder, pass free-text fields through CsvEscape, and return UTF-8 bytes as a text/csv
 * download.
 */
using System.Security.Claims;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public partial class ReportsController : ControllerBase
{
    /// <summary>
    /// Portal settings supply the admin group id, and also the help-desk cost and currency used by
    /// the ROI report.
    /// </summary>
    private readonly IPortalSettingsService _settingsService;
    private readonly IAzureADService _azureADService;
    /// <summary>
    /// Configuration is read only for the AppSettings:AdminGroupId fallback, used when portal
    /// settings leave the admin group empty.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<ReportsController> _logger;
    /// <summary>
    /// All report and export queries run against this context.
    /// </summary>
    private readonly AppDbContext _dbContext;

    /// <summary>
    /// All five dependencies are injected and stored without checks.
    /// </summary>
    public ReportsController(
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        IConfiguration configuration,
        ILogger<ReportsController> logger,
        AppDbContext dbContext)
    {
        _settingsService = settingsService;
        _azureADService = azureADService;
        _configuration = configuration;
        _logger = logger;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Returns the caller's directory object id, or null when none is present. It tries the short
    /// oid claim first, then the long-form object identifier claim, then the standard name
    /// identifier, so tokens that map claims differently still resolve.
    /// </summary>
    private string? GetUserId()
    {
        return User.FindFirstValue("oid")
            ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier")
            ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
    }

    private async Task<bool> IsAdminAsync()
    {
        // Settings are fetched on every call rather than held in a field. A group id stored in
        // portal settings wins, and the configuration value is consulted only when that one is
        // null or empty.
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;
        if (string.IsNullOrEmpty(adminGroupId))
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        
        // With no admin group set in either place, nobody is an admin.
        if (string.IsNullOrEmpty(adminGroupId))
            return false;

        // A caller whose token carries none of the three id claims is refused rather than passed
        // to the group check.
        var userId = GetUserId();
        if (string.IsNullOrEmpty(userId))
            return false;

        // Membership is answered by the directory service on each request, so every endpoint makes
        // this lookup before it touches data.
        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    [HttpGet("install-status")]
    public async Task<IActionResult> GetInstallStatusSummary()
    {
        // The admin check sits before the try block, so an exception inside IsAdminAsync
        // propagates instead of becoming this action's logged 500 response.
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // Rows marked NotApplicable are left out. Ordering uses the last status check when
            // there is one, else the request date: a request made last week but checked an hour
            // ago ranks above one made yesterday and never checked. The on-behalf-of fields are
            // preferred, so each row names the person the app is for, and fall back to the
            // requester.
            var requests = await _dbContext.AppRequests
                .Include(r => r.App)
                .Where(r => r.InstallStatus != InstallStatus.NotApplicable)
                .OrderByDescending(r => r.InstallStatusLastChecked ?? r.RequestedDate)
                .Take(100)
                .Select(r => new InstallStatusItemDto
                {
                    RequestId = r.Id,
                    UserId = r.RequestedOnBehalfOfUserId ?? r.UserId,
                    AppName = r.App.DisplayName,
                    UserEmail = r.RequestedOnBehalfOfEmail ?? r.UserEmail,
                    UserDisplayName = r.RequestedOnBehalfOfDisplayName ?? r.UserDisplayName,
                    DeviceName = r.DeviceName,
                    InstallStatus = r.InstallStatus.ToString(),
                    ErrorMessage = r.InstallStatusErrorMessage,
                    LastChecked = r.InstallStatusLastChecked,
                    RequestedDate = r.RequestedDate
                })
                .ToListAsync();

            // The four counts are separate database queries, awaited one after another.
            // RecentItems keeps only the first 20 of the up to 100 fetched rows, in the same
            // newest-first order.
            var summary = new InstallStatusSummaryDto
            {
                // The counts cover every request, not only the newest 100 listed above
                PendingInstall = await _dbContext.AppRequests.CountAsync(r => r.InstallStatus == InstallStatus.PendingInstall),
                Installing = await _dbContext.AppRequests.CountAsync(r => r.InstallStatus == InstallStatus.Installing),
                Installed = await _dbContext.AppRequests.CountAsync(r => r.InstallStatus == InstallStatus.Installed),
                InstallFailed = await _dbContext.AppRequests.CountAsync(r => r.InstallStatus == InstallStatus.InstallFailed),
                RecentItems = requests.Take(20).ToList()
            };

            return Ok(summary);
        }
        catch (Exception ex)
        {
            // Any failure is logged with its exception and reported as a generic 500, the pattern
            // every action below follows.
            _logger.LogError(ex, "Error retrieving install status summary");
            return StatusCode(500, new { error = "Error retrieving install status summary" });
        }
    }

    [HttpGet("user-details/{userId}")]
    public async Task<IActionResult> GetUserDetails(string userId)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // The profile comes straight from the directory, so the id need not appear in any
            // request. A null result becomes 404.
            var user = await _azureADService.GetUserDetailsAsync(userId);
            if (user == null)
                return NotFound(new { error = "User not found" });
            return Ok(user);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving user details for {UserId}", userId);
            return StatusCode(500, new { error = "Error retrieving user details" });
        }
    }

    [HttpPost("user-details/batch")]
    public async Task<IActionResult> GetUserDetailsBatch([FromBody] List<string> userIds)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        // A null body or an empty array is rejected with 400 before the directory is called.
        if (userIds == null || !userIds.Any())
            return BadRequest(new { error = "User IDs are required" });

        try
        {
            // Only the first 50 ids are looked up. Any beyond that are dropped without error, so
            // callers with more ids must split them across calls.
            var userIdList = userIds.Take(50).ToList();
            var details = await _azureADService.GetUserDetailsBatchAsync(userIdList);
            return Ok(details);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving batch user details");
            return StatusCode(500, new { error = "Error retrieving user details" });
        }
    }

    [HttpGet("roi")]
    public async Task<IActionResult> GetRoi([FromQuery] string period = "all")
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            var now = DateTime.UtcNow;
            // Only Completed requests count toward savings.
            var query = _dbContext.AppRequests.Where(r => r.Status == RequestStatus.Completed);

            // Period keys must match exactly, case included. Any other value, including the
            // default all, leaves the query unfiltered, yet TimePeriod still echoes the raw string
            // back. Each window reaches back from the current UTC time and is tested against the
            // completion date.
            query = period switch
            {
                "30days" => query.Where(r => r.CompletedDate >= now.AddDays(-30)),
                "90days" => query.Where(r => r.CompletedDate >= now.AddDays(-90)),
                "year" => query.Where(r => r.CompletedDate >= now.AddYears(-1)),
                _ => query
            };

            var completedRequests = await query.CountAsync();
            var costPerTicket = settings.HelpDeskCostPerTicket;
            // Savings are a plain product: 40 completed requests at a cost per ticket of 25 give
            // 40 × 25 = 1000 in the configured currency.
            var totalSavings = completedRequests * costPerTicket;

            return Ok(new RoiReportDto
            {
                CompletedRequests = completedRequests,
                CostPerTicket = costPerTicket,
                TotalSavings = totalSavings,
                CurrencyCode = settings.CurrencyCode,
                CurrencySymbol = settings.CurrencySymbol,
                TimePeriod = period
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving ROI report");
            return StatusCode(500, new { error = "Error retrieving ROI report" });
        }
    }

    [HttpGet("apps")]
    public async Task<IActionResult> GetAppsForReports([FromQuery] bool onlyWithRequests = false)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // The request count is projected in the database. The optional filter is applied to
            // that projection, so it also runs in the query rather than in memory.
            var appsQuery = _dbContext.Apps.Select(a => new AppSummaryDto
            {
                Id = a.Id,
                DisplayName = a.DisplayName,
                RequestCount = a.AppRequests.Count
            });

            if (onlyWithRequests)
                appsQuery = appsQuery.Where(a => a.RequestCount > 0);

            // The busiest apps come first, and ties are broken alphabetically by display name.
            var apps = await appsQuery.OrderByDescending(a => a.RequestCount).ThenBy(a => a.DisplayName).ToListAsync();
            return Ok(apps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving apps for reports");
            return StatusCode(500, new { error = "Error retrieving apps for reports" });
        }
    }

    [HttpGet("by-app/{appId}")]
    public async Task<IActionResult> GetAppReport(string appId)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // Include loads every request of the app into memory, and the counts and list below
            // are computed there.
            var app = await _dbContext.Apps
                .Include(a => a.AppRequests)
                .FirstOrDefaultAsync(a => a.Id == appId);

            if (app == null)
                return NotFound(new { error = "App not found" });

            // Completed, Pending and Rejected need not add up to TotalRequests, because other
            // statuses such as Failed are counted only in the total. The request list, newest
            // first, carries the requester's own fields, not the on-behalf-of ones.
            var report = new AppReportDto
            {
                AppId = app.Id,
                AppName = app.DisplayName,
                TotalRequests = app.AppRequests.Count,
                Completed = app.AppRequests.Count(r => r.Status == RequestStatus.Completed),
                Pending = app.AppRequests.Count(r => r.Status == RequestStatus.Pending),
                Rejected = app.AppRequests.Count(r => r.Status == RequestStatus.Rejected),
                Requests = app.AppRequests
                    .OrderByDescending(r => r.RequestedDate)
                    .Select(r => new AppRequestSummaryDto
                    {
                        RequestId = r.Id,
                        UserId = r.UserId,
                        UserEmail = r.UserEmail,
                        UserDisplayName = r.UserDisplayName,
                        Status = r.Status.ToString(),
                        InstallStatus = r.InstallStatus.ToString(),
                        RequestedDate = r.RequestedDate,
                        CompletedDate = r.CompletedDate
                    })
                    .ToList()
            };

            return Ok(report);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving app report for {AppId}", appId);
            return StatusCode(500, new { error = "Error retrieving app report" });
        }
    }

    [HttpGet("users/search")]
    public async Task<IActionResult> SearchUsers([FromQuery] string search)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        // Length counts whitespace, so a two-character input such as "a " passes once it holds at
        // least one non-blank character.
        if (string.IsNullOrWhiteSpace(search) || search.Length < 2)
            return BadRequest(new { error = "Search query must be at least 2 characters" });

        try
        {
            // Users are drawn only from request history, not from the directory. Distinct runs
            // over id, email and display name together, so one person whose name or email differs
            // between requests yields several rows. Both sides are lowercased, which makes
            // matching case-insensitive, and the cap of 20 rows applies before deduplication.
            var users = await _dbContext.AppRequests
                .Select(r => new
                {
                    r.UserId,
                    r.UserEmail,
                    r.UserDisplayName
                })
                .Distinct()
                .Where(r => (r.UserEmail != null && r.UserEmail.ToLower().Contains(search.ToLower())) ||
                            (r.UserDisplayName != null && r.UserDisplayName.ToLower().Contains(search.ToLower())))
                .OrderBy(r => r.UserDisplayName)
                .Take(20)
                .ToListAsync();

            // Grouping by id keeps the first row per user in display-name order. The result may
            // therefore hold fewer than 20 users even when more match.
            var uniqueUsers = users
                .GroupBy(r => r.UserId)
                .Select(g => g.First())
                .Select(u => new { id = u.UserId, displayName = u.UserDisplayName, email = u.UserEmail })
                .ToList();

            return Ok(uniqueUsers);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching users for reports");
            return StatusCode(500, new { error = "Error searching users" });
        }
    }

    [HttpGet("by-user/{userId}")]
    public async Task<IActionResult> GetUserReport(string userId)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // Matching is on the requester's UserId only; the on-behalf-of fields used in the
            // install summary are not consulted.
            var requests = await _dbContext.AppRequests
                .Include(r => r.App)
                .Where(r => r.UserId == userId)
                .OrderByDescending(r => r.RequestedDate)
                .ToListAsync();

            // A user with no requests gets 404 here even if the directory knows them, and the
            // directory is not called in that case.
            if (!requests.Any())
                return NotFound(new { error = "No requests found for this user" });

            // Requests are sorted newest first, so the report's email and name come from the most
            // recent request.
            var firstRequest = requests.First();
            // The directory lookup may return null. The profile fields then stay null, while the
            // request data is still returned.
            var userDetails = await _azureADService.GetUserDetailsAsync(userId);

            var report = new UserReportDto
            {
                UserId = userId,
                UserEmail = firstRequest.UserEmail,
                UserDisplayName = firstRequest.UserDisplayName,
                TotalRequests = requests.Count,
                Requests = requests.Select(r => new UserAppRequestDto
                {
                    RequestId = r.Id,
                    AppId = r.AppId,
                    AppName = r.App?.DisplayName ?? "Unknown",
                    Status = r.Status.ToString(),
                    InstallStatus = r.InstallStatus.ToString(),
                    RequestedDate = r.RequestedDate,
                    CompletedDate = r.CompletedDate
                }).ToList(),
                Department = userDetails?.Department,
                OfficeLocation = userDetails?.Office,
                JobTitle = userDetails?.JobTitle,
                MobilePhone = userDetails?.MobilePhone,
                BusinessPhone = userDetails?.BusinessPhone,
                ManagerDisplayName = userDetails?.ManagerDisplayName,
                ManagerEmail = userDetails?.ManagerEmail
            };

            return Ok(report);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving user report for {UserId}", userId);
            return StatusCode(500, new { error = "Error retrieving user report" });
        }
    }

    [HttpGet("export/all-requests")]
    public async Task<IActionResult> ExportAllRequests()
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // The whole table is loaded with its apps in one query, with no paging, so the file
            // grows with the number of requests.
            var requests = await _dbContext.AppRequests
                .Include(r => r.App)
                .OrderByDescending(r => r.RequestedDate)
                .ToListAsync();

            // Identifiers, enum names and dates are wrapped in quotes directly. Free-text fields
            // go through CsvEscape, which adds quotes only when needed and turns null into an
            // empty unquoted field.
            var csv = new System.Text.StringBuilder();
            csv.AppendLine("Request ID,User ID,User Email,User Display Name,App ID,App Name,Status,Install Status,Error Message,Requested Date,Completed Date,Completed By,Justification,Rejection Reason");
            
            foreach (var r in requests)
            {
                csv.AppendLine($"\"{r.Id}\",\"{r.UserId}\",{CsvEscape(r.UserEmail)},{CsvEscape(r.UserDisplayName)},\"{r.AppId}\",{CsvEscape(r.App?.DisplayName ?? "Unknown")},\"{r.Status}\",\"{r.InstallStatus}\",{CsvEscape(r.InstallStatusErrorMessage)},\"{r.RequestedDate:yyyy-MM-dd HH:mm:ss}\",\"{r.CompletedDate:yyyy-MM-dd HH:mm:ss}\",{CsvEscape(r.ReviewedBy)},{CsvEscape(r.Justification)},{CsvEscape(r.RejectedReason)}");
            }

            // Encoding.UTF8.GetBytes emits no byte-order mark, and the file name carries the UTC
            // export date.
            return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"all-requests-{DateTime.UtcNow:yyyyMMdd}.csv");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting all requests");
            return StatusCode(500, new { error = "Error exporting all requests" });
        }
    }

    [HttpGet("export/by-app/{appId}")]
    public async Task<IActionResult> ExportAppReport(string appId)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            var app = await _dbContext.Apps
                .Include(a => a.AppRequests)
                .FirstOrDefaultAsync(a => a.Id == appId);

            if (app == null)
                return NotFound(new { error = "App not found" });

            var csv = new System.Text.StringBuilder();
            // Three preamble lines (app name, UTC export time, a blank line) come before the
            // header, so the file does not start with the column row.
            csv.AppendLine($"App: {app.DisplayName}");
            csv.AppendLine($"Exported: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
            csv.AppendLine();
            csv.AppendLine("Request ID,User ID,User Email,User Display Name,Device Name,Status,Install Status,Error Message,Requested Date,Completed Date,Completed By");
            
            // Requests are sorted in memory here, because Include does not order the collection it
            // loads.
            foreach (var r in app.AppRequests.OrderByDescending(r => r.RequestedDate))
            {
                csv.AppendLine($"\"{r.Id}\",\"{r.UserId}\",{CsvEscape(r.UserEmail)},{CsvEscape(r.UserDisplayName)},{CsvEscape(r.DeviceName)},\"{r.Status}\",\"{r.InstallStatus}\",{CsvEscape(r.InstallStatusErrorMessage)},\"{r.RequestedDate:yyyy-MM-dd HH:mm:ss}\",\"{r.CompletedDate:yyyy-MM-dd HH:mm:ss}\",{CsvEscape(r.ReviewedBy)}");
            }

            return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"app-report-{app.DisplayName}-{DateTime.UtcNow:yyyyMMdd}.csv");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting app report for {AppId}", appId);
            return StatusCode(500, new { error = "Error exporting app report" });
        }
    }

    /// <summary>
    /// Both routes reach the same action.
    /// </summary>
    [HttpGet("export/by-user/{userId}")]
    [HttpGet("export/user/{userId}")]
    public async Task<IActionResult> ExportUserReport(string userId)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // The lookup matches GetUserReport: requester's UserId, newest first, and 404 when
            // nothing is found.
            var requests = await _dbContext.AppRequests
                .Include(r => r.App)
                .Where(r => r.UserId == userId)
                .OrderByDescending(r => r.RequestedDate)
                .ToListAsync();

            if (!requests.Any())
                return NotFound(new { error = "No requests found for this user" });

            var firstRequest = requests.First();

            var csv = new System.Text.StringBuilder();
            // The user line falls back to the email when the newest request has no display name.
            csv.AppendLine($"User: {firstRequest.UserDisplayName ?? firstRequest.UserEmail}");
            csv.AppendLine($"Email: {firstRequest.UserEmail}");
            csv.AppendLine($"User ID: {userId}");
            csv.AppendLine($"Total Requests: {requests.Count}");
            csv.AppendLine($"Exported: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
            csv.AppendLine();
            csv.AppendLine("Request ID,App ID,App Name,Device Name,Status,Install Status,Error Message,Requested Date,Completed Date,Justification");
            
            foreach (var r in requests)
            {
                csv.AppendLine($"\"{r.Id}\",\"{r.AppId}\",{CsvEscape(r.App?.DisplayName ?? "Unknown")},{CsvEscape(r.DeviceName)},\"{r.Status}\",\"{r.InstallStatus}\",{CsvEscape(r.InstallStatusErrorMessage)},\"{r.RequestedDate:yyyy-MM-dd HH:mm:ss}\",\"{r.CompletedDate:yyyy-MM-dd HH:mm:ss}\",{CsvEscape(r.Justification)}");
            }

            // Only the first eight characters of the user id go into the file name.
            return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"user-report-{userId[..8]}-{DateTime.UtcNow:yyyyMMdd}.csv");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting user report for {UserId}", userId);
            return StatusCode(500, new { error = "Error exporting user report" });
        }
    }

    [HttpGet("export/approvals")]
    public async Task<IActionResult> ExportApprovalReport()
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        // Approvals.Any() filters in the database, but the approval status is worked out in memory
        // after ToListAsync. With stage 1 Approved, stage 2 Rejected and stage 3 Pending, the
        // highest decided stage is 2, so the row reads Rejected. With every stage still Pending,
        // it reads Pending.
        try
        {
            // Requests that went through approval are those with approval stages; the approval
            // status is the latest decided stage's, and Pending while none is decided.
            var approvalRequests = (await _dbContext.AppRequests
                .Include(r => r.App)
                .Include(r => r.Approvals)
                .Where(r => r.Approvals.Any())
                .OrderByDescending(r => r.RequestedDate)
                .ToListAsync())
                .Select(r => new
                {
                    r.Id,
                    r.UserId,
                    r.UserEmail,
                    r.UserDisplayName,
                    r.AppId,
                    AppName = r.App.DisplayName,
                    Status = r.Status.ToString(),
                    ApprovalStatus = r.Approvals.Where(a => a.Status != ApprovalStatus.Pending)
                        .OrderByDescending(a => a.StageOrder).Select(a => a.Status.ToString()).FirstOrDefault() ?? "Pending",
                    r.RequestedDate,
                    r.CompletedDate,
                    CompletedBy = r.ReviewedBy,
                    ApproverNotes = r.ReviewComments,
                    BusinessJustification = r.Justification
                })
                .ToList();

            // The Completed By and Approver Notes columns take the request's own reviewer and
            // review comments, not values from the approval stages.
            var csv = new System.Text.StringBuilder();
            csv.AppendLine("Request ID,User ID,User Email,User Display Name,App ID,App Name,Status,Approval Status,Requested Date,Completed Date,Completed By,Approver Notes,Business Justification");
            
            foreach (var r in approvalRequests)
            {
                csv.AppendLine($"\"{r.Id}\",\"{r.UserId}\",{CsvEscape(r.UserEmail)},{CsvEscape(r.UserDisplayName)},\"{r.AppId}\",{CsvEscape(r.AppName)},\"{r.Status}\",\"{r.ApprovalStatus}\",\"{r.RequestedDate:yyyy-MM-dd HH:mm:ss}\",\"{r.CompletedDate:yyyy-MM-dd HH:mm:ss}\",{CsvEscape(r.CompletedBy)},{CsvEscape(r.ApproverNotes)},{CsvEscape(r.BusinessJustification)}");
            }

            return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"approval-report-{DateTime.UtcNow:yyyyMMdd}.csv");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting approval report");
            return StatusCode(500, new { error = "Error exporting approval report" });
        }
    }

    [HttpGet("export/apps-summary")]
    [HttpGet("export/apps")]
    public async Task<IActionResult> ExportAppsSummary()
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // All five counts are computed by the database within this single projection query,
            // and the busiest apps come first.
            var apps = await _dbContext.Apps
                .Select(a => new
                {
                    a.Id,
                    a.DisplayName,
                    a.Publisher,
                    RequestCount = a.AppRequests.Count,
                    CompletedCount = a.AppRequests.Count(r => r.Status == RequestStatus.Completed),
                    PendingCount = a.AppRequests.Count(r => r.Status == RequestStatus.Pending),
                    RejectedCount = a.AppRequests.Count(r => r.Status == RequestStatus.Rejected),
                    FailedCount = a.AppRequests.Count(r => r.Status == RequestStatus.Failed),
                    RequiresApproval = a.RequiresApproval
                })
                .OrderByDescending(a => a.RequestCount)
                .ToListAsync();

            var csv = new System.Text.StringBuilder();
            csv.AppendLine("App ID,App Name,Publisher,Requires Approval,Total Requests,Completed,Pending,Rejected,Failed,Completion Rate");
            
            foreach (var a in apps)
            {
                // The completion rate is truncated, not rounded: 7 completed of 9 gives 77.7…,
                // written as 77%. Apps with no requests show 0% instead of dividing by zero.
                var completionRate = a.RequestCount > 0 ? (int)((double)a.CompletedCount / a.RequestCount * 100) : 0;
                // RequiresApproval is written through bool.ToString, giving True or False.
                csv.AppendLine($"\"{a.Id}\",{CsvEscape(a.DisplayName)},{CsvEscape(a.Publisher)},\"{a.RequiresApproval}\",\"{a.RequestCount}\",\"{a.CompletedCount}\",\"{a.PendingCount}\",\"{a.RejectedCount}\",\"{a.FailedCount}\",\"{completionRate}%\"");
            }

            return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"apps-summary-{DateTime.UtcNow:yyyyMMdd}.csv");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting apps summary");
            return StatusCode(500, new { error = "Error exporting apps summary" });
        }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, a quote or a line break, and doubles any inner
    /// quotes, so He said "hi", ok becomes "He said ""hi"", ok". Null and empty both give an empty
    /// field, and other text, including leading or trailing spaces, passes through unchanged.
    /// </summary>
    private static string CsvEscape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Contains(',') || value.Contains('\n') || value.Contains('\r') || value.Contains('"'))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }
}
