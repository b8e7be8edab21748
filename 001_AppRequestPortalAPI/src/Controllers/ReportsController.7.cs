using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public partial class ReportsController : ControllerBase
{
    [HttpGet("status-summary")]
    public async Task<IActionResult> GetStatusSummaryAsync()
    {
        var (isAdmin, _, currentUniqueName) = await GetFilterContextAsync();

        var submitted = await _context.AppRequests.CountAsync(a => a.RequestStatus == RequestStatus.Submitted);
        var inProgress = await _context.AppRequests.CountAsync(a => a.RequestStatus == RequestStatus.InProgress);
        var completed = await _context.AppRequests.CountAsync(a => a.RequestStatus == RequestStatus.Completed);
        var cancelled = await _context.AppRequests.CountAsync(a => a.RequestStatus == RequestStatus.Cancelled);

        return Ok(new
        {
            Submitted = submitted,
            InProgress = inProgress,
            Completed = completed,
            Cancelled = cancelled
        });
    }

    [HttpGet("install-status")]
    public async Task<IActionResult> GetInstallStatusAsync()
    {
        var (isAdmin, _, currentUniqueName) = await GetFilterContextAsync();

        var notStarted = await _context.AppRequests.CountAsync(a => a.InstallStatus == InstallStatus.NotStarted);
        var inProgress = await _context.AppRequests.CountAsync(a => a.InstallStatus == InstallStatus.Installing);
        var installed = await _context.AppRequests.CountAsync(a => a.InstallStatus == InstallStatus.Installed);
        var failed = await _context.AppRequests.CountAsync(a => a.InstallStatus == InstallStatus.InstallFailed);

        return Ok(new
        {
            NotStarted = notStarted,
            InProgress = inProgress,
            Installed = installed,
            Failed = failed
        });
    }

    [HttpGet("trending")]
    public async Task<IActionResult> GetTrendingAsync([FromQuery] int days = 30)
    {
        var (isAdmin, userId, currentUniqueName) = await GetFilterContextAsync();
        var startDate = DateTime.UtcNow.AddDays(-days);

        var requests = await _context.AppRequests
            .Where(a => a.RequestedAt >= startDate)
            .Select(a => new { a.RequestedAt, a.RequestStatus, a.CompletedAt, a.InstallStatus })
            .ToListAsync();

        // Group by date
        var trending = requests
            .GroupBy(a => a.RequestedAt.Date)
            .Select(g => new TrendingDataPoint
            {
                Date = g.Key.ToString("yyyy-MM-dd"),
                Submitted = g.Count(a => a.RequestStatus == RequestStatus.Submitted),
                InProgress = g.Count(a => a.RequestStatus == RequestStatus.InProgress),
                Completed = g.Count(a => a.RequestStatus == RequestStatus.Completed),
                Cancelled = g.Count(a => a.RequestStatus == RequestStatus.Cancelled)
            })
            .OrderBy(t => t.Date)
            .ToList();

        return Ok(trending);
    }

    [HttpGet("top-apps")]
    public async Task<IActionResult> GetTopAppsAsync([FromQuery] int limit = 10)
    {
        var (isAdmin, userId, currentUniqueName) = await GetFilterContextAsync();

        var topApps = await _context.AppRequests
            .GroupBy(a => new { a.ApplicationId, a.Application.ApplicationName })
            .Select(g => new TopAppDto
            {
                ApplicationId = g.Key.ApplicationId,
                ApplicationName = g.Key.ApplicationName,
                Count = g.Count()
            })
            .OrderByDescending(a => a.Count)
            .Take(limit)
            .ToListAsync();

        return Ok(topApps);
    }
}
