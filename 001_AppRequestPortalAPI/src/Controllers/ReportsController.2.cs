using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text;
namespace AppRequestPortal.API.Controllers
{
    public partial class ReportsController : ControllerBase
    {
        /// <summary>
        /// Export all application requests as CSV (admin only).
        /// </summary>
        [HttpGet("export/all-requests")]
        public async Task<IActionResult> ExportAllRequests()
        {
            // The check runs before any query, so a non-admin gets 403 without data being read.
            if (!await IsAdminAsync())
                return StatusCode(403, new { error = "Admin access required" });

            try
            {
                // Loads every request into memory, newest first. A request with no linked App is
                // labelled "Unknown".
                var requests = await _dbContext.AppRequests
                    .Include(r => r.App)
                    .OrderByDescending(r => r.RequestedDate)
                    .Select(r => new
                    {
                        r.Id,
                        AppName = r.App != null ? r.App.DisplayName : "Unknown",
                        UserDisplayName = r.UserDisplayName,
                        r.UserEmail,
                        Status = r.Status.ToString(),
                        InstallStatus = r.InstallStatus.ToString(),
                        r.RequestedDate,
                        r.CompletedDate,
                        r.Justification,
                        r.RejectedReason
                    })
                    .ToListAsync();

                var csv = new StringBuilder();
                csv.AppendLine("Request ID,App Name,User Name,User Email,Status,Install Status,Requested Date,Completed Date,Justification,Rejection Reason");
                foreach (var row in requests)
                {
                    // Columns must stay in the header's order. Dates use a fixed format and are
                    // not escaped, and a null CompletedDate becomes an empty field.
                    csv.AppendLine($"{CsvEscape(row.Id)},{CsvEscape(row.AppName)},{CsvEscape(row.UserDisplayName)},{CsvEscape(row.UserEmail)},{CsvEscape(row.Status)},{CsvEscape(row.InstallStatus)},{row.RequestedDate:yyyy-MM-dd HH:mm},{(row.CompletedDate?.ToString("yyyy-MM-dd HH:mm") ?? "")},{CsvEscape(row.Justification)},{CsvEscape(row.RejectedReason)}");
                }

                // The name carries the UTC export day as yyyyMMdd.
                var fileName = $"all-requests-{DateTime.UtcNow:yyyyMMdd}.csv";
                return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
            }
            catch (Exception ex)
            {
                // Query and build errors get a generic 500. Details only go to the log.
                _logger.LogError(ex, "Error exporting all requests");
                return StatusCode(500, new { error = "Error exporting requests" });
            }
        }
    }
}
