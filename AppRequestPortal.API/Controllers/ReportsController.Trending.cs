/*
 * Builds an admin-only trending report of app requests over a recent window of days. One database
 * query loads four columns of every request made since the window start. The daily data points and
 * both status distributions are then counted in memory from that list. A second query groups the
 * same requests by app in the database to find the ten most requested apps, and all results return
 * in one response object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure;

namespace AppRequestPortal.API.Controllers;

public partial class ReportsController : ControllerBase
{
    /// <summary>
    /// GET /api/reports/trending?days=30 — Request trending data.
    /// </summary>
    [HttpGet("trending")]
    public async Task<IActionResult> GetTrendingReport([FromQuery] int days = 30)
    {
        // The admin check sits outside the try block, so an exception it throws does not become
        // the 500 response below.
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        try
        {
            // Keeps the window between 7 and 365 days, so days=3 becomes 7 and days=1000 becomes
            // 365; the clamped value is what the response reports.
            days = Math.Clamp(days, 7, 365);
            // Truncating to midnight UTC starts the window at the beginning of a day, so days=30
            // covers 30 full days plus today so far.
            var startDate = DateTime.UtcNow.AddDays(-days).Date;

            var requests = await _dbContext.AppRequests
                .Where(r => r.RequestedDate >= startDate)
                .Select(r => new
                {
                    r.RequestedDate,
                    r.Status,
                    r.CompletedDate,
                    r.InstallStatus
                })
                .ToListAsync();

            // Build daily trending data points
            var dataPoints = new List<TrendingDataPoint>();
            // Walks each calendar day from startDate through today inclusive, so days=30 yields 31
            // points, including days with zero counts.
            for (var date = startDate; date <= DateTime.UtcNow.Date; date = date.AddDays(1))
            {
                var dayRequests = requests.Where(r => r.RequestedDate.Date == date).ToList();
                // Completions are matched on CompletedDate, but only among requests made inside
                // the window, so a request made before startDate and completed within it is not
                // counted.
                var dayCompleted = requests.Where(r => r.CompletedDate.HasValue && r.CompletedDate.Value.Date == date).ToList();

                // The pending, rejected and install counts reflect each request's current status,
                // grouped by the day it was requested.
                dataPoints.Add(new TrendingDataPoint
                {
                    Date = date,
                    Requested = dayRequests.Count,
                    Completed = dayCompleted.Count,
                    Pending = dayRequests.Count(r => r.Status == RequestStatus.Pending),
                    Rejected = dayRequests.Count(r => r.Status == RequestStatus.Rejected),
                    Installed = dayRequests.Count(r => r.InstallStatus == InstallStatus.Installed),
                    InstallFailed = dayRequests.Count(r => r.InstallStatus == InstallStatus.InstallFailed)
                });
            }

            // Top apps by request volume
            var topApps = await _dbContext.AppRequests
                .Where(r => r.RequestedDate >= startDate)
                .GroupBy(r => new { r.AppId, r.App.DisplayName })
                .Select(g => new TopAppDto
                {
                    AppId = g.Key.AppId,
                    AppName = g.Key.DisplayName,
                    RequestCount = g.Count()
                })
                .OrderByDescending(a => a.RequestCount)
                .Take(10)
                .ToListAsync();

            // Status distribution
            var statusDistribution = new StatusDistributionDto
            {
                Pending = requests.Count(r => r.Status == RequestStatus.Pending),
                Approved = requests.Count(r => r.Status == RequestStatus.Approved),
                Completed = requests.Count(r => r.Status == RequestStatus.Completed),
                Rejected = requests.Count(r => r.Status == RequestStatus.Rejected),
                Failed = requests.Count(r => r.Status == RequestStatus.Failed)
            };

            // Install status distribution
            var installStatusDistribution = new InstallStatusDistributionDto
            {
                PendingInstall = requests.Count(r => r.InstallStatus == InstallStatus.PendingInstall),
                Installing = requests.Count(r => r.InstallStatus == InstallStatus.Installing),
                Installed = requests.Count(r => r.InstallStatus == InstallStatus.Installed),
                InstallFailed = requests.Count(r => r.InstallStatus == InstallStatus.InstallFailed)
            };

            return Ok(new TrendingReportDto
            {
                Days = days,
                DataPoints = dataPoints,
                TopApps = topApps,
                StatusDistribution = statusDistribution,
                InstallStatusDistribution = installStatusDistribution
            });
        }
        catch (Exception ex)
        {
            // A failure in either query or in the counting is logged and answered with a generic
            // 500 message.
            _logger.LogError(ex, "Error retrieving trending data");
            return StatusCode(500, new { error = "Error retrieving trending data" });
        }
    }
}
