/*
 * Serves an admin-only user search for the reports area and defines the immutable records that
 * carry report data to clients. GetUsersWithRequestCount first checks the caller with
 * IsAdminAsync. It then builds one EF Core query over AppRequests with one row per user,
 * optionally narrows it by a case-insensitive substring, and materializes at most 50 rows. The
 * records use init-only properties, and their strings and lists start out empty rather than null
 * unless a producer sets them.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AppRequestPortal.Infrastructure.Data;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Core.Interfaces;

namespace AppRequestPortal.API.Controllers
{
    public partial class ReportsController : ControllerBase
    {
        /// <summary>
        /// A null, empty or whitespace-only search skips filtering, so the caller gets the top
        /// users over all requests.
        /// </summary>
        private async Task<IActionResult> GetUsersWithRequestCount(string? search)
        {
            // The role check sits outside the try block, so an exception thrown by IsAdminAsync
            // escapes this method instead of becoming the 500 response below.
            if (!await IsAdminAsync())
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            try
            {
                // Grouping on the user id alone gives one row per user with all of their
                // requests, even when their email or display name changed between requests.
                var query = _dbContext.AppRequests
                    .GroupBy(r => r.UserId)
                    .Select(g => new UserSearchResultDto
                    {
                        UserId = g.Key,
                        Email = g.Max(r => r.UserEmail)!,
                        DisplayName = g.Max(r => r.UserDisplayName)!,
                        RequestCount = g.Count()
                    });

                // Email and DisplayName are the greatest stored value in each user's group, so a
                // user whose details changed is shown, and matched, under only one of them.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    var searchLower = search.ToLower();
                    // The filter applies to the grouped projection, so it tests the aggregated
                    // email and name, not each historical value on individual requests.
                    query = query.Where(u =>
                        u.Email.ToLower().Contains(searchLower) ||
                        u.DisplayName.ToLower().Contains(searchLower));
                }

                // Sorting before Take means the 50 users kept are those with the most requests;
                // for example, of 120 matches the top 50 by count are returned. Ties have no
                // secondary order.
                var users = await query
                    .OrderByDescending(u => u.RequestCount)
                    .Take(50)
                    .ToListAsync();

                return Ok(users);
            }
            catch (Exception ex)
            {
                // The full exception goes only to the log, while the client receives a fixed
                // generic message.
                _logger.LogError(ex, "Error searching users for reports");
                return StatusCode(500, new { message = "Error searching users" });
            }
        }
    }

    /// <summary>
    /// Holds request totals per status and per install state, counts for completions in recent
    /// windows, and a per-day series.
    /// </summary>
    public record ReportsSummaryDto
    {
        public int TotalRequests { get; init; }
        public int PendingRequests { get; init; }
        public int ProcessingRequests { get; init; }
        public int ApprovedRequests { get; init; }
        public int RejectedRequests { get; init; }
        public int CompletedRequests { get; init; }
        public int FailedRequests { get; init; }
        public int Last30DaysCompleted { get; init; }
        public int Last90DaysCompleted { get; init; }
        public int LastYearCompleted { get; init; }
        public int PendingInstall { get; init; }
        public int Installing { get; init; }
        public int Installed { get; init; }
        public int InstallFailed { get; init; }
        public int CompletedInstalled { get; init; }
        public int CompletedDeploying { get; init; }
        public int CompletedInstallFailed { get; init; }
        /// <summary>
        /// Typed as object, so each element's shape is whatever the code filling it supplies, and
        /// it serializes by runtime type.
        /// </summary>
        public List<object> DailyRequests { get; init; } = new();
    }

    /// <summary>
    /// If the producer leaves the currency and period unset, they fall back to USD, "$" and "all".
    /// </summary>
    public record RoiReportDto
    {
        public int CompletedRequests { get; init; }
        public decimal CostPerTicket { get; init; }
        public decimal TotalSavings { get; init; }
        public string CurrencyCode { get; init; } = "USD";
        public string CurrencySymbol { get; init; } = "$";
        public string TimePeriod { get; init; } = "all";
    }

    public record AppSummaryDto
    {
        public string Id { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public int RequestCount { get; init; }
    }

    public record AppReportDto
    {
        public string AppId { get; init; } = string.Empty;
        public string AppName { get; init; } = string.Empty;
        public int TotalRequests { get; init; }
        public int Completed { get; init; }
        public int Pending { get; init; }
        public int Rejected { get; init; }
        /// <summary>
        /// Starts as an empty list, so an app with no requests serializes an empty array.
        /// </summary>
        public List<AppRequestSummaryDto> Requests { get; init; } = new();
    }

    public record AppRequestSummaryDto
    {
        public string RequestId { get; init; } = string.Empty;
        public string UserId { get; init; } = string.Empty;
        public string UserEmail { get; init; } = string.Empty;
        public string UserDisplayName { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string InstallStatus { get; init; } = string.Empty;
        public DateTime RequestedDate { get; init; }
        public DateTime? CompletedDate { get; init; }
    }

    /// <summary>
    /// The profile and manager fields are nullable and stay null when no value is supplied.
    /// </summary>
    public record UserReportDto
    {
        public string UserId { get; init; } = string.Empty;
        public string UserEmail { get; init; } = string.Empty;
        public string UserDisplayName { get; init; } = string.Empty;
        public int TotalRequests { get; init; }
        public List<UserAppRequestDto> Requests { get; init; } = new();
        public string? Department { get; init; }
        public string? OfficeLocation { get; init; }
        public string? JobTitle { get; init; }
        public string? MobilePhone { get; init; }
        public string? BusinessPhone { get; init; }
        public string? ManagerDisplayName { get; init; }
        public string? ManagerEmail { get; init; }
    }

    public record UserAppRequestDto
    {
        public string RequestId { get; init; } = string.Empty;
        public string AppId { get; init; } = string.Empty;
        public string AppName { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string InstallStatus { get; init; } = string.Empty;
        public DateTime RequestedDate { get; init; }
        public DateTime? CompletedDate { get; init; }
    }

    /// <summary>
    /// Row shape returned by the user search. RequestCount is the number of AppRequests grouped
    /// under UserId.
    /// </summary>
    public record UserSearchResultDto
    {
        public string UserId { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public int RequestCount { get; init; }
    }
}
