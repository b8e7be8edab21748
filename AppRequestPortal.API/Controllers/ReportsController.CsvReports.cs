/*
 * Two admin-only GET endpoints that export data as downloadable CSV files, built entirely in
 * memory. Each checks IsAdminAsync first, queries through _dbContext, and writes '#'-prefixed
 * summary lines, a blank line, a column header and then one row per record. Text fields pass
 * through CsvEscape, while enum and date fields are written directly. The result is returned as
 * UTF-8 bytes with a text/csv content type. Any exception is logged through _logger and answered
 * with a 500 carrying a generic message.
 */
using System.Text;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

public partial class ReportsController : ControllerBase
{
    [HttpGet("requests/{appId}")]
    public async Task<IActionResult> GetAppRequestsReport(string appId)
    {
        // The admin check runs before any database access, so a non-admin gets 403 whether or not
        // the app exists.
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // Include loads AppRequests in the same query, so the count below and the row loop
            // both work on the loaded collection.
            var app = await _dbContext.Apps
                .Include(a => a.AppRequests)
                .FirstOrDefaultAsync(a => a.Id == appId);

            if (app == null)
                return NotFound(new { error = "App not found" });

            var sb = new StringBuilder();
            // Readers must skip these '#' lines and the blank line before reaching the real header
            // row.
            sb.AppendLine($"# App: {app.DisplayName}");
            sb.AppendLine($"# Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC");
            sb.AppendLine($"# Total Requests: {app.AppRequests.Count}");
            sb.AppendLine();
            sb.AppendLine("Request ID,User Name,User Email,Status,Requested Date,Completed Date,Justification");

            // Rows are newest first. A null CompletedDate becomes an empty field, so every row
            // keeps seven columns.
            foreach (var request in app.AppRequests.OrderByDescending(r => r.RequestedDate))
            {
                sb.AppendLine(
                    $"{CsvEscape(request.Id)}," +
                    $"{CsvEscape(request.UserDisplayName)}," +
                    $"{CsvEscape(request.UserEmail)}," +
                    $"{request.Status}," +
                    $"{request.RequestedDate:yyyy-MM-dd HH:mm}," +
                    $"{request.CompletedDate?.ToString("yyyy-MM-dd HH:mm") ?? ""}," +
                    $"{CsvEscape(request.Justification)}");
            }

            // Only letters, digits, '-' and '_' survive, so "HR Portal (v2)" becomes "HRPortalv2".
            // A name with none of these gives "requests--yyyyMMdd.csv".
            var safeName = new string(app.DisplayName.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            var fileName = $"requests-{safeName}-{DateTime.UtcNow:yyyyMMdd}.csv";
            return File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", fileName);
        }
        catch (Exception ex)
        {
            // The appId is logged for diagnosis, and the client sees only a generic error.
            _logger.LogError(ex, "Error exporting app report for {AppId}", appId);
            return StatusCode(500, new { error = "Error exporting app report" });
        }
    }

    [HttpGet("approvals")]
    public async Task<IActionResult> GetApprovalsReport()
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // Pending approvals are excluded and results are ordered by DecisionDate, newest
            // first. The projection substitutes "Unknown" when the request or app is null, so the
            // CSV never has an empty app or requester column for that reason.
            var approvals = await _dbContext.RequestApprovals
                .Include(a => a.Request)
                    .ThenInclude(r => r!.App)
                .Where(a => a.Status != ApprovalStatus.Pending)
                .OrderByDescending(a => a.DecisionDate)
                .Select(a => new
                {
                    a.Id,
                    AppName = a.Request != null && a.Request.App != null ? a.Request.App.DisplayName : "Unknown",
                    RequesterName = a.Request != null ? a.Request.UserDisplayName : "Unknown",
                    RequesterEmail = a.Request != null ? a.Request.UserEmail : "Unknown",
                    ApproverEmail = a.ApprovedByEmail,
                    a.ApprovedByDisplayName,
                    Status = a.Status.ToString(),
                    a.DecisionDate,
                    a.Comments
                })
                .ToListAsync();

            var sb = new StringBuilder();
            sb.AppendLine("# Approval Activity Report");
            sb.AppendLine($"# Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC");
            sb.AppendLine($"# Total Records: {approvals.Count}");
            sb.AppendLine();
            sb.AppendLine("Approval ID,App Name,Requester Name,Requester Email,Approver Name,Approver Email,Decision,Decision Date,Comments");

            foreach (var a in approvals)
            {
                // Status is already a string here, so it goes through CsvEscape like the other
                // text. A null DecisionDate becomes an empty field.
                sb.AppendLine(
                    $"{CsvEscape(a.Id)}," +
                    $"{CsvEscape(a.AppName)}," +
                    $"{CsvEscape(a.RequesterName)}," +
                    $"{CsvEscape(a.RequesterEmail)}," +
                    $"{CsvEscape(a.ApprovedByDisplayName)}," +
                    $"{CsvEscape(a.ApproverEmail)}," +
                    $"{CsvEscape(a.Status)}," +
                    $"{a.DecisionDate?.ToString("yyyy-MM-dd HH:mm") ?? ""}," +
                    $"{CsvEscape(a.Comments)}");
            }

            // Unlike the per-app export, this file name has no app part, only the current UTC
            // date.
            var fileName = $"approval-activity-{DateTime.UtcNow:yyyyMMdd}.csv";
            return File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting approval report");
            return StatusCode(500, new { error = "Error exporting approval report" });
        }
    }
}
