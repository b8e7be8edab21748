using AppRequestPortal.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text;

namespace AppRequestPortal.API.Controllers;

public partial class ReportsController : ControllerBase
{
    // GET: api/reports/export/apps
    [HttpGet("export/apps")]
    public async Task<IActionResult> ExportAppsSummary()
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            var appsWithCounts = await _dbContext.Apps
                .Include(a => a.AppRequests)
                .OrderByDescending(a => a.AppRequests.Count)
                .ThenBy(a => a.DisplayName)
                .Select(a => new
                {
                    a.DisplayName,
                    a.Publisher,
                    TotalRequests = a.AppRequests.Count,
                    Completed = a.AppRequests.Count(r => r.Status == RequestStatus.Completed),
                    Pending = a.AppRequests.Count(r => r.Status == RequestStatus.Pending),
                    Rejected = a.AppRequests.Count(r => r.Status == RequestStatus.Rejected),
                    Failed = a.AppRequests.Count(r => r.Status == RequestStatus.Failed)
                })
                .ToListAsync();

            var csv = new StringBuilder();
            // Lines starting with # and the blank line are metadata a CSV reader must skip before
            // the header row.
            csv.AppendLine("# Apps Summary Report");
            csv.AppendLine($"# Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC");
            csv.AppendLine($"# Total Apps: {appsWithCounts.Count}");
            csv.AppendLine();
            csv.AppendLine("App Name,Publisher,Total Requests,Completed,Pending,Rejected,Failed");

            foreach (var app in appsWithCounts)
            {
                csv.AppendLine($"{CsvEscape(app.DisplayName)},{CsvEscape(app.Publisher)},{app.TotalRequests},{app.Completed},{app.Pending},{app.Rejected},{app.Failed}");
            }

            var fileName = $"apps-summary-{DateTime.UtcNow:yyyyMMdd}.csv";
            return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting apps summary");
            // Details go to the log only; the caller gets a fixed message.
            return StatusCode(500, new { error = "Error exporting apps summary" });
        }
    }

    // GET: api/reports/export/user/{userId}
    [HttpGet("export/user/{userId}")]
    public async Task<IActionResult> ExportUserReport(string userId)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            var requests = await _dbContext.AppRequests
                .Include(r => r.App)
                .Where(r => r.UserId == userId)
                .OrderByDescending(r => r.RequestedDate)
                .ToListAsync();

            // An unknown user and a user without requests both get 404 rather than an empty file.
            if (!requests.Any())
            {
                return NotFound(new { error = "No requests found for this user" });
            }

            // Every row shares the same UserId, so the newest request supplies the header's name
            // and email; the list is known non-empty here.
            var user = requests.First();
            var csv = new StringBuilder();

            csv.AppendLine($"# User: {user.UserDisplayName}");
            csv.AppendLine($"# Email: {user.UserEmail}");
            csv.AppendLine($"# Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC");
            csv.AppendLine($"# Total Requests: {requests.Count}");
            csv.AppendLine();
            csv.AppendLine("Request ID,App Name,Status,Requested Date,Completed Date,Justification");

            foreach (var request in requests)
            {
                // A missing App prints "Unknown" and an unfinished request leaves Completed Date
                // blank, so every row keeps six columns.
                csv.AppendLine($"{CsvEscape(request.Id)},{CsvEscape(request.App?.DisplayName ?? "Unknown")},{request.Status},{request.RequestedDate:yyyy-MM-dd HH:mm},{request.CompletedDate?.ToString("yyyy-MM-dd HH:mm") ?? ""},{CsvEscape(request.Justification)}");
            }

            var safeName = new string(user.UserEmail.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '@' || c == '.').ToArray());
            var fileName = $"requests-{safeName}-{DateTime.UtcNow:yyyyMMdd}.csv";

            return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting user report for {UserId}", userId);
            return StatusCode(500, new { error = "Error exporting user report" });
        }
    }
}
