/*
 * Builds the admin-only approval statistics report, using the `_dbContext` and `_logger` fields of
 * the partial controller class. An admin check comes first; then every approval row is loaded with
 * its request and app, and the top approvers are ranked in memory. Separate queries on
 * `AppRequests` supply the rejection reasons, the average completion time, the top completed apps,
 * the ten latest completions and rejections, and the status counts. The results are combined into
 * one `ApprovalReportDto`, and any exception becomes a logged 500 response.
 */
using System.Security.Claims;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

public partial class ReportsController : ControllerBase
{
    /// <summary>
    /// The route is relative to the controller's route prefix, so this answers GET on that prefix
    /// followed by approval-report.
    /// </summary>
    [HttpGet("approval-report")]
    public async Task<IActionResult> GetApprovalReport()
    {
        // Non-admins get a 403 with a JSON message before any database query runs.
        if (!await IsAdminAsync())
            return StatusCode(403, new { message = "Admin access required" });

        // Despite its name, `pendingApprovals` holds every approval row of any status, fully
        // loaded. The top-approver ranking therefore runs as LINQ to Objects, including the
        // per-group Take(5). Groups are keyed on email and display name together, so one email
        // with two display names yields two entries. A missing `DecisionDate` is shown as the
        // current UTC time.
        try
        {
            // Get all approvals with their requests and apps
            var pendingApprovals = await _dbContext.RequestApprovals
                .Include(a => a.Request)
                    .ThenInclude(r => r!.App)
                .ToListAsync();

            // This counts requests in `Pending` status, not approval rows, and feeds
            // `PendingApprovalsCount`.
            var pendingRequestsCount = await _dbContext.AppRequests
                .CountAsync(r => r.Status == RequestStatus.Pending);

            // Calculate top 10 approvers (by approval count)
            var topApprovers = pendingApprovals
                .Where(a => a.Status == ApprovalStatus.Approved && !string.IsNullOrEmpty(a.ApprovedByEmail))
                .GroupBy(a => new { a.ApprovedByEmail, a.ApprovedByDisplayName })
                .Select(g => new TopApproverDto
                {
                    ApproverEmail = g.Key.ApprovedByEmail ?? "",
                    ApproverDisplayName = g.Key.ApprovedByDisplayName ?? g.Key.ApprovedByEmail ?? "",
                    ApprovalCount = g.Count(),
                    RecentApprovedApps = g
                        .Where(a => a.Request?.App != null)
                        .OrderByDescending(a => a.DecisionDate)
                        .Take(5)
                        .Select(a => new ApprovedAppSummaryDto
                        {
                            AppId = a.Request!.AppId,
                            AppName = a.Request.App!.DisplayName,
                            ApprovedDate = a.DecisionDate ?? DateTime.UtcNow
                        })
                        .ToList()
                })
                .OrderByDescending(a => a.ApprovalCount)
                .Take(10)
                .ToList();

            // Calculate top 10 rejection reasons (grouped and counted)
            var rejectionReasons = await _dbContext.AppRequests
                .Where(r => r.Status == RequestStatus.Rejected && !string.IsNullOrEmpty(r.RejectedReason))
                .GroupBy(r => r.RejectedReason!)
                .Select(g => new RejectionReasonDto
                {
                    Reason = g.Key ?? "No reason provided",
                    Count = g.Count()
                })
                .OrderByDescending(r => r.Count)
                .Take(10)
                .ToListAsync();

            // Calculate average approval time (from request creation to completion)
            var approvedRequests = await _dbContext.AppRequests
                .Where(r => r.Status == RequestStatus.Completed && r.CompletedDate != null)
                .Select(r => new { r.RequestedDate, r.CompletedDate })
                .ToListAsync();

            // `Average` throws on an empty sequence, so the `Any` guard yields 0 when no completed
            // request has a `CompletedDate`. Example: requests taking 10 and 20 hours from
            // `RequestedDate` to `CompletedDate` average 15 hours. The top-app query below groups
            // completed requests by app id, name and publisher, reporting a null publisher as
            // Unknown. The recent lists use the reviewer's name, then email, then Unknown.
            var avgApprovalTimeHours = approvedRequests.Any()
                ? approvedRequests.Average(r => (r.CompletedDate!.Value - r.RequestedDate).TotalHours)
                : 0;

            // Calculate top 10 approved apps (by approval count)
            var topApprovedApps = await _dbContext.AppRequests
                .Where(r => r.Status == RequestStatus.Completed)
                .Include(r => r.App)
                .GroupBy(r => new { r.AppId, r.App!.DisplayName, r.App.Publisher })
                .Select(g => new TopApprovedAppDto
                {
                    AppId = g.Key.AppId,
                    AppName = g.Key.DisplayName,
                    Publisher = g.Key.Publisher ?? "Unknown",
                    ApprovalCount = g.Count()
                })
                .OrderByDescending(a => a.ApprovalCount)
                .Take(10)
                .ToListAsync();

            // Get recent approvals - last 10 approved requests
            var recentApprovals = await _dbContext.AppRequests
                .Where(r => r.Status == RequestStatus.Completed && r.CompletedDate != null)
                .Include(r => r.App)
                .OrderByDescending(r => r.CompletedDate)
                .Take(10)
                .Select(r => new RecentApprovalDto
                {
                    RequestId = r.Id,
                    AppName = r.App != null ? r.App.DisplayName : "Unknown",
                    RequesterName = r.UserDisplayName ?? r.UserEmail,
                    RequesterEmail = r.UserEmail,
                    ApproverName = r.ReviewedBy ?? r.ReviewerEmail ?? "Unknown",
                    ApproverEmail = r.ReviewerEmail ?? "",
                    ApprovedDate = r.CompletedDate ?? DateTime.UtcNow
                })
                .ToListAsync();

            // Get recent rejections - last 10 rejected requests
            var recentRejections = await _dbContext.AppRequests
                .Where(r => r.Status == RequestStatus.Rejected && r.ReviewedDate != null)
                .Include(r => r.App)
                .OrderByDescending(r => r.ReviewedDate)
                .Take(10)
                .Select(r => new RecentRejectionDto
                {
                    RequestId = r.Id,
                    AppName = r.App != null ? r.App.DisplayName : "Unknown",
                    RequesterName = r.UserDisplayName ?? r.UserEmail,
                    RequesterEmail = r.UserEmail,
                    RejectorName = r.ReviewedBy ?? r.ReviewerEmail ?? "Unknown",
                    RejectorEmail = r.ReviewerEmail ?? "",
                    Reason = r.RejectedReason ?? "No reason provided",
                    RejectedDate = r.ReviewedDate ?? DateTime.UtcNow
                })
                .ToListAsync();

            // `RejectedCount` and `ApprovedCount` are two more queries awaited inside the
            // initializer, one after the other. `ApprovedCount` counts `Completed` requests,
            // matching the average and top-app queries. The average is rounded to two decimals, so
            // 15.456 becomes 15.46.
            var report = new ApprovalReportDto
            {
                TopApprovers = topApprovers,
                PendingApprovalsCount = pendingRequestsCount,
                RejectedCount = await _dbContext.AppRequests.CountAsync(r => r.Status == RequestStatus.Rejected),
                ApprovedCount = await _dbContext.AppRequests.CountAsync(r => r.Status == RequestStatus.Completed),
                AverageApprovalTimeHours = Math.Round(avgApprovalTimeHours, 2),
                RejectionReasons = rejectionReasons,
                TopApprovedApps = topApprovedApps,
                RecentApprovals = recentApprovals,
                RecentRejections = recentRejections
            };

            // Returns 200 with the report serialized as the response body.
            return Ok(report);
        }
        catch (Exception ex)
        {
            // The full exception is logged here so the cause can be traced server-side.
            _logger.LogError(ex, "Error retrieving approval report");
            // The client receives only a generic message, with no exception details.
            return StatusCode(500, new { message = "Error retrieving approval report" });
        }
    }
}
