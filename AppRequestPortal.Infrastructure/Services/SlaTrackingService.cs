/*
 * Computes SLA status for app requests by comparing the hours since each request's RequestedDate
 * with target and warning thresholds from the portal settings. Each public method loads the
 * settings once, reads requests from the database context and passes each one through
 * CalculateSlaInfo, where elapsed hours, deadline, breach and status are decided. The report
 * aggregates those results over a date window. The at-risk and breached lookups consider pending
 * requests only. Results depend on the current UTC time, so repeated calls can differ.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Service for tracking SLA compliance
/// </summary>
public class SlaTrackingService : ISlaTrackingService
{
    private readonly AppDbContext _dbContext;
    private readonly IPortalSettingsService _settingsService;

    public SlaTrackingService(AppDbContext dbContext, IPortalSettingsService settingsService)
    {
        _dbContext = dbContext;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Gets SLA information for a specific request
    /// </summary>
    public async Task<RequestSlaInfo> GetRequestSlaInfoAsync(string requestId)
    {
        // FindAsync looks the request up by primary key, and a missing id is turned into a
        // KeyNotFoundException instead of a null result.
        var request = await _dbContext.AppRequests.FindAsync(requestId);
        if (request == null)
        {
            throw new KeyNotFoundException($"Request {requestId} not found");
        }

        var settings = await _settingsService.GetSettingsAsync();
        return CalculateSlaInfo(request, settings);
    }

    /// <summary>
    /// Gets SLA compliance report for period
    /// </summary>
    public async Task<SlaComplianceReport> GetComplianceReportAsync(DateTime? startDate = null, DateTime? endDate = null)
    {
        var settings = await _settingsService.GetSettingsAsync();
        // The default window is the 30 days up to now, and the query below includes both bounds.
        var start = startDate ?? DateTime.UtcNow.AddDays(-30);
        var end = endDate ?? DateTime.UtcNow;

        // Get all requests in period
        var requests = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= start && r.RequestedDate <= end)
            .ToListAsync();

        var report = new SlaComplianceReport
        {
            PeriodStart = start,
            PeriodEnd = end,
            TotalRequests = requests.Count
        };

        // Calculate SLA info for each request
        var slaInfos = requests.Select(r => CalculateSlaInfo(r, settings)).ToList();

        // Calculate metrics
        report.CompletedWithinSla = slaInfos.Count(s => s.Status == SlaStatus.Completed && !s.IsBreached);
        // This counts completed requests that finished late and pending requests past their
        // deadline, so completed-within-SLA, breached and non-breached pending requests add up to
        // TotalRequests.
        report.BreachedSla = slaInfos.Count(s => s.IsBreached);
        report.CurrentlyPending = slaInfos.Count(s => s.Status != SlaStatus.Completed);
        // Breached pending requests are counted as at risk here, but the AtRiskRequests list below
        // holds only Warning entries.
        report.CurrentlyAtRisk = slaInfos.Count(s => s.Status == SlaStatus.Warning || s.Status == SlaStatus.Breached);

        // Calculate averages
        var completedRequests = slaInfos.Where(s => s.CompletedDate.HasValue).ToList();
        if (completedRequests.Any())
        {
            // CompletedDate comes from ReviewedDate, so these figures use only reviewed requests,
            // whose ElapsedHours is the review time minus the request time.
            report.AverageApprovalHours = completedRequests.Average(s => s.ElapsedHours);
            var sortedTimes = completedRequests.OrderBy(s => s.ElapsedHours).ToList();
            // Index Count / 2 takes the upper middle value for an even count; for example, hours
            // 2, 5, 7, 9 give index 2, which is 7.
            report.MedianApprovalHours = sortedTimes[sortedTimes.Count / 2].ElapsedHours;
        }

        // Pending requests stay in the denominator, so 8 within SLA out of 10 gives 80 even if the
        // other 2 are still on track. An empty period reports 100.
        report.CompliancePercentage = report.TotalRequests > 0
            ? (double)report.CompletedWithinSla / report.TotalRequests * 100
            : 100;

        // Get breached and at-risk requests
        report.BreachedRequests = slaInfos.Where(s => s.IsBreached).ToList();
        report.AtRiskRequests = slaInfos.Where(s => s.Status == SlaStatus.Warning).ToList();

        return report;
    }

    /// <summary>
    /// Gets all at-risk requests
    /// </summary>
    public async Task<List<RequestSlaInfo>> GetAtRiskRequestsAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var pendingRequests = await _dbContext.AppRequests
            .Where(r => r.Status == RequestStatus.Pending)
            .ToListAsync();

        // Warning excludes requests already breached, which GetBreachedRequestsAsync returns
        // instead.
        return pendingRequests
            .Select(r => CalculateSlaInfo(r, settings))
            .Where(s => s.Status == SlaStatus.Warning)
            .ToList();
    }

    /// <summary>
    /// Gets all breached requests
    /// </summary>
    public async Task<List<RequestSlaInfo>> GetBreachedRequestsAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var pendingRequests = await _dbContext.AppRequests
            .Where(r => r.Status == RequestStatus.Pending)
            .ToListAsync();

        return pendingRequests
            .Select(r => CalculateSlaInfo(r, settings))
            .Where(s => s.IsBreached)
            .ToList();
    }

    /// <summary>
    /// Calculates SLA information for a request
    /// </summary>
    private RequestSlaInfo CalculateSlaInfo(AppRequest request, PortalSettings settings)
    {
        // The cast truncates, so 47 hours 59 minutes counts as 47.
        var elapsedHours = (int)(DateTime.UtcNow - request.RequestedDate).TotalHours;
        var targetHours = settings.SlaTargetApprovalHours;
        var warningHours = settings.SlaWarningThresholdHours;

        var info = new RequestSlaInfo
        {
            RequestId = request.Id,
            RequestedDate = request.RequestedDate,
            CompletedDate = request.ReviewedDate,
            ElapsedHours = elapsedHours,
            SlaDeadline = request.RequestedDate.AddHours(targetHours)
        };

        // Any non-pending status counts as completed. Without a ReviewedDate, the time elapsed
        // until now is kept.
        if (request.Status != RequestStatus.Pending)
        {
            info.Status = SlaStatus.Completed;
            info.ElapsedHours = request.ReviewedDate.HasValue
                ? (int)(request.ReviewedDate.Value - request.RequestedDate).TotalHours
                : elapsedHours;
            // A completed request breaches only above the target, so with a target of 48 a review
            // at exactly 48 hours is within SLA.
            info.IsBreached = info.ElapsedHours > targetHours;
        }
        else
        {
            // RemainingHours stops at 0, but PercentageUsed is not capped; 60 elapsed hours
            // against a 48-hour target gives 125.
            info.RemainingHours = Math.Max(0, targetHours - elapsedHours);
            info.PercentageUsed = (double)elapsedHours / targetHours * 100;
            // A pending request is breached once elapsed hours reach the target, so at exactly 48
            // of 48 it is breached.
            info.IsBreached = elapsedHours >= targetHours;

            // Breach is tested first, so a breached request never shows Warning. With warning 36
            // and target 48, 40 hours gives Warning.
            if (info.IsBreached)
            {
                info.Status = SlaStatus.Breached;
            }
            else if (elapsedHours >= warningHours)
            {
                info.Status = SlaStatus.Warning;
            }
            else
            {
                info.Status = SlaStatus.OnTrack;
            }
        }

        return info;
    }
}
