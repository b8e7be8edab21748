/*
 * Builds an admin-only report of app request counts by status, by recent completion and by install
 * state, plus a per-day request series for the last 30 days. Each figure comes from its own
 * database count, and GetDailyRequestsAsync groups requests by day in the database and then fills
 * in missing days in memory.
 */
using System.Security.Claims;
using Azure.Identity;
using Azure.Core;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace AppRequestPortal.API.Controllers;

public partial class ReportsController : ControllerBase
{
    /// <summary>
    ///       Gets summary counts of app requests by status (admin only)
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary()
    {
        // Non-admins get 403 before any database query runs.
        if (!await IsAdminAsync())
            return StatusCode(403, new { message = "Admin access required" });

        try
        {
            // Reading the clock once gives every completion window and the daily series the same
            // reference instant.
            var now = DateTime.UtcNow;
            // Each CountAsync below is a separate round trip, awaited one after another. The
            // figures can therefore drift apart if rows change between queries.
            var query = _dbContext.AppRequests;

            // The windows nest, so the 30-day count never exceeds the 90-day or yearly count.
            // CompletedDeploying counts completed requests whose install is either pending or in
            // progress.
            var summary = new ReportsSummaryDto
            {
                TotalRequests = await query.CountAsync(),
                PendingRequests = await query.CountAsync(r => r.Status == RequestStatus.Pending),
                ProcessingRequests = await query.CountAsync(r => r.Status == RequestStatus.Processing),
                ApprovedRequests = await query.CountAsync(r => r.Status == RequestStatus.Approved),
                RejectedRequests = await query.CountAsync(r => r.Status == RequestStatus.Rejected),
                CompletedRequests = await query.CountAsync(r => r.Status == RequestStatus.Completed),
                FailedRequests = await query.CountAsync(r => r.Status == RequestStatus.Failed),

                Last30DaysCompleted = await query.CountAsync(r =>
                    r.Status == RequestStatus.Completed && r.CompletedDate >= now.AddDays(-30)),
                Last90DaysCompleted = await query.CountAsync(r =>
                    r.Status == RequestStatus.Completed && r.CompletedDate >= now.AddDays(-90)),
                LastYearCompleted = await query.CountAsync(r =>
                    r.Status == RequestStatus.Completed && r.CompletedDate >= now.AddYears(-1)),

                // Install status breakdown
                PendingInstall = await query.CountAsync(r => r.InstallStatus == InstallStatus.PendingInstall),
                Installing = await query.CountAsync(r => r.InstallStatus == InstallStatus.Installing),
                Installed = await query.CountAsync(r => r.InstallStatus == InstallStatus.Installed),
                InstallFailed = await query.CountAsync(r => r.InstallStatus == InstallStatus.InstallFailed),
                CompletedInstalled = await query.CountAsync(r =>
                    r.Status == RequestStatus.Completed && r.InstallStatus == InstallStatus.Installed),
                CompletedDeploying = await query.CountAsync(r =>
                    r.Status == RequestStatus.Completed && 
                    (r.InstallStatus == InstallStatus.PendingInstall || r.InstallStatus == InstallStatus.Installing)),
                CompletedInstallFailed = await query.CountAsync(r =>
                    r.Status == RequestStatus.Completed && r.InstallStatus == InstallStatus.InstallFailed),
                DailyRequests = await GetDailyRequestsAsync(now.AddDays(-30))
            };

            return Ok(summary);
        }
        catch (Exception ex)
        {
            // The exception is logged here, and the caller only receives a generic message.
            _logger.LogError(ex, "Error retrieving reports summary");
            return StatusCode(500, new { message = "Error retrieving reports summary" });
        }
    }

    /// <summary>
    /// Requests per day since the cutoff, with a zero for each day without any.
    /// </summary>
    private async Task<List<object>> GetDailyRequestsAsync(DateTime cutoff)
    {
        // Grouping on RequestedDate.Date produces midnight keys, which match the loop's dates
        // exactly.
        var dailyCounts = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= cutoff)
            .GroupBy(r => r.RequestedDate.Date)
            .Select(g => new { Date = g.Key, Count = g.Count() })
            .ToListAsync();

        var dailyData = new List<object>();
        // Both ends are inclusive, so a cutoff 30 days back yields 31 entries. The first day only
        // counts requests made after the cutoff's time of day.
        for (var date = cutoff.Date; date <= DateTime.UtcNow.Date; date = date.AddDays(1))
        {
            // Days with no group fall back to a count of zero.
            var dayData = dailyCounts.FirstOrDefault(d => d.Date == date);
            // Dates are serialized as yyyy-MM-dd under lowercase property names.
            dailyData.Add(new { date = date.ToString("yyyy-MM-dd"), count = dayData?.Count ?? 0 });
        }
        return dailyData;
    }
}
