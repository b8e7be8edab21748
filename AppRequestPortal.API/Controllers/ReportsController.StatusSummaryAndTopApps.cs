/*
 * Gives admins two reports on app requests: request counts in three status buckets, and the apps
 * with the most requests. Both endpoints call IsAdminAsync first and return 403 before any query
 * runs.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

public partial class ReportsController : ControllerBase
{
    [HttpGet("status-summary")]
    public async Task<IActionResult> GetStatusSummaryAsync()
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        // A cancelled request is deleted, so there is no cancelled count to give.
        var submitted = await _dbContext.AppRequests.CountAsync(a => a.Status == RequestStatus.Pending);
        // Approved and Processing share one bucket, so a request moving between them leaves the
        // totals unchanged.
        var inProgress = await _dbContext.AppRequests.CountAsync(a => a.Status == RequestStatus.Approved || a.Status == RequestStatus.Processing);
        var completed = await _dbContext.AppRequests.CountAsync(a => a.Status == RequestStatus.Completed);

        return Ok(new
        {
            Submitted = submitted,
            InProgress = inProgress,
            Completed = completed
        });
    }

    [HttpGet("top-apps")]
    public async Task<IActionResult> GetTopAppsAsync([FromQuery] int limit = 10)
    {
        if (!await IsAdminAsync())
            return StatusCode(403, new { error = "Admin access required" });

        // Each group is one app with its request count. Sorting comes before Take, so limit keeps
        // the highest counts: with counts 9, 5, 5, 2 and limit 3, the result is 9, 5, 5. Ties have
        // no set order, and limit 0 gives an empty list.
        var topApps = await _dbContext.AppRequests
            .GroupBy(a => new { a.AppId, a.App.DisplayName })
            .Select(g => new TopAppDto
            {
                AppId = g.Key.AppId,
                AppName = g.Key.DisplayName,
                RequestCount = g.Count()
            })
            .OrderByDescending(a => a.RequestCount)
            .Take(limit)
            .ToListAsync();

        return Ok(topApps);
    }
}
