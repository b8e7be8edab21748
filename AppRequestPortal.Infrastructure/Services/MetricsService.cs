/*
 * Builds a dashboard snapshot of request activity and database health from the application's own
 * tables. GetMetricsAsync runs four private aggregators one after another. Each one counts
 * AppRequests or AuditLogs rows newer than a cutoff of now minus the requested minutes, and its
 * result is folded into an immutable record with a with-expression. GetHealthStatusAsync runs a
 * database connectivity probe and reduces the list of checks to an overall status and an uptime
 * figure. Duration and timing fields in the results are set to zero.
 */
using System.Diagnostics;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Service for retrieving application metrics and health status
/// </summary>
public class MetricsService : IMetricsService
{
    private readonly AppDbContext _dbContext;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<MetricsService> _logger;
    /// <summary>
    /// Both values are read once in the constructor from the ApplicationInsights configuration
    /// section and are null when the keys are absent.
    /// </summary>
    private readonly string? _appInsightsAppId;
    private readonly string? _appInsightsApiKey;

    public MetricsService(
        AppDbContext dbContext,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<MetricsService> logger)
    {
        _dbContext = dbContext;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;

        // Application Insights REST API requires App ID and API Key
        // These can be configured in appsettings under ApplicationInsights section
        _appInsightsAppId = configuration["ApplicationInsights:AppId"];
        _appInsightsApiKey = configuration["ApplicationInsights:ApiKey"];
    }

    /// <summary>
    /// True only when both the App ID and the API key are non-null and non-empty, so a blank string
    /// counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_appInsightsAppId) && !string.IsNullOrEmpty(_appInsightsApiKey);

    public async Task<AppInsightsMetrics> GetMetricsAsync(int timeRangeMinutes = 1440) // default 24 hours
    {
        // The label uses integer division, so 1440 minutes gives "Last 24 hours" and 90 minutes
        // gives "Last 1 hours"; anything under 60 minutes shows 0 hours.
        var metrics = new AppInsightsMetrics
        {
            TimeRange = $"Last {timeRangeMinutes / 60} hours",
            GeneratedAt = DateTime.UtcNow
        };

        // Get metrics from database (AppRequests and AuditLogs)
        metrics = metrics with { Performance = await GetPerformanceMetricsAsync(timeRangeMinutes) };
        // The awaits stay sequential because all four helpers share one DbContext, and EF Core
        // does not allow overlapping queries on a single context. Each helper reads
        // DateTime.UtcNow on its own, so the sections can use cutoffs a few milliseconds apart.
        metrics = metrics with { Errors = await GetErrorMetricsAsync(timeRangeMinutes) };
        metrics = metrics with { Usage = await GetUsageMetricsAsync(timeRangeMinutes) };
        metrics = metrics with { Dependencies = await GetDependencyMetricsAsync(timeRangeMinutes) };

        return metrics;
    }

    public async Task<AppHealthStatus> GetHealthStatusAsync()
    {
        var checks = new List<HealthCheck>();

        // Check database connectivity
        var dbCheck = await CheckDatabaseAsync();
        checks.Add(dbCheck);

        // Overall status
        var allHealthy = checks.All(c => c.Status == "Healthy");
        // Only the database check is added, so the result is Healthy with 100 or Unhealthy with 0.
        // The Degraded branch and its 95 are reached only if a check reports some other status.
        var anyUnhealthy = checks.Any(c => c.Status == "Unhealthy");

        return new AppHealthStatus
        {
            Status = allHealthy ? "Healthy" : anyUnhealthy ? "Unhealthy" : "Degraded",
            UptimePercentage = allHealthy ? 100 : anyUnhealthy ? 0 : 95,
            LastChecked = DateTime.UtcNow,
            Checks = checks
        };
    }

    private async Task<PerformanceMetrics> GetPerformanceMetricsAsync(int timeRangeMinutes)
    {
        // Rows count when RequestedDate is at or after this cutoff; with the default of 1440
        // minutes that is the past 24 hours.
        var since = DateTime.UtcNow.AddMinutes(-timeRangeMinutes);

        // Get request counts by status
        var totalRequests = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since)
            .CountAsync();

        // The four counts are separate queries over the same window. Approved joins Completed in
        // the success numerator, and Processing joins Pending in the amount subtracted from the
        // total.
        var completedRequests = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since && (r.Status == RequestStatus.Completed || r.Status == RequestStatus.Approved))
            .CountAsync();

        var pendingRequests = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since && (r.Status == RequestStatus.Pending || r.Status == RequestStatus.Processing))
            .CountAsync();

        var failedRequests = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since && r.Status == RequestStatus.Failed)
            .CountAsync();

        // Any status other than Pending or Processing lands in this count, including statuses that
        // are neither completed nor failed.
        var processedRequests = totalRequests - pendingRequests;

        // The failed status is neither pending nor completed, so failed requests lower this
        // rate. For example, 10 requests with 2 pending and 6 completed give 6 / 8 = 75.0. With no
        // processed requests the rate reports 100, not 0.
        var successRate = processedRequests > 0 
            ? (double)completedRequests / processedRequests * 100 
            : 100;

        // Get most requested apps (using AppId as proxy for slow endpoints)
        var topApps = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since)
            .GroupBy(r => r.AppId)
            .Select(g => new { AppId = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(5)
            .ToListAsync();

        // The top-five AppIds are passed as a list to filter Apps, so the names come back in one
        // query, and the dictionary maps each Id to its DisplayName.
        var apps = await _dbContext.Apps
            .Where(a => topApps.Select(t => t.AppId).Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.DisplayName);

        // An app with no row in Apps keeps its raw AppId as Path. The order follows topApps,
        // highest request count first, and ties have no defined order.
        var slowestEndpoints = topApps.Select(t => new EndpointMetric
        {
            Path = apps.TryGetValue(t.AppId, out var name) ? name : t.AppId,
            RequestCount = t.Count,
            AverageTimeMs = 0 // Not tracked in DB
        }).ToList();

        return new PerformanceMetrics
        {
            TotalRequests = totalRequests,
            PendingRequests = pendingRequests,
            SuccessRate = Math.Round(successRate, 1),
            SlowestEndpoints = slowestEndpoints,
            AverageResponseTimeMs = 0, // Not tracked in DB
            P95ResponseTimeMs = 0,
            P99ResponseTimeMs = 0
        };
    }

    private async Task<ErrorMetrics> GetErrorMetricsAsync(int timeRangeMinutes)
    {
        var since = DateTime.UtcNow.AddMinutes(-timeRangeMinutes);

        // Get failed request rate
        var totalRequestsForRate = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since)
            .CountAsync();
        var failedRequestsForRate = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since && r.Status == RequestStatus.Failed)
            .CountAsync();
        // The rate is failed requests over all requests in the window, rounded to two places, so 3
        // failed out of 40 gives 7.5. An empty window gives 0, unlike the success rate, which
        // reports 100.
        var errorRate = totalRequestsForRate > 0 ? (double)failedRequestsForRate / totalRequestsForRate * 100 : 0;

        // Get error trend by day
        var trendDays = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since && r.Status == RequestStatus.Failed)
            .GroupBy(r => r.RequestedDate.Date)
            .Select(g => new { Date = g.Key, Count = g.Count() })
            .OrderBy(x => x.Date)
            .ToListAsync();

        // ErrorTrends holds only calendar dates with at least one failure, in ascending order, so
        // quiet days are missing rather than reported as zero.
        return new ErrorMetrics
        {
            TotalErrors = failedRequestsForRate,
            ErrorRate = Math.Round(errorRate, 2),
            TopErrors = new List<ErrorSummary>
            {
                new ErrorSummary
                {
                    // A single summary groups all failures under fixed text. The cast to DateTime?
                    // in LastOccurred makes an empty window yield null instead of
                    // DateTime.MinValue.
                    ExceptionType = "FailedRequest",
                    Message = "App deployment failed",
                    Count = failedRequestsForRate,
                    LastOccurred = await _dbContext.AppRequests
                        .Where(r => r.RequestedDate >= since && r.Status == RequestStatus.Failed)
                        .OrderByDescending(r => r.RequestedDate)
                        .Select(r => (DateTime?)r.RequestedDate)
                        .FirstOrDefaultAsync()
                }
            },
            ErrorTrends = trendDays.Select(t => new ErrorTrend { Date = t.Date, Count = t.Count }).ToList()
        };
    }

    private async Task<UsageMetrics> GetUsageMetricsAsync(int timeRangeMinutes)
    {
        // Uses the same kind of window as the other helpers, but ranks the top ten apps instead of
        // five.
        var since = DateTime.UtcNow.AddMinutes(-timeRangeMinutes);

        // Get unique users
        var uniqueUsers = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since)
            .Select(r => r.UserId)
            .Distinct()
            .CountAsync();

        // Get total sessions (using requests as proxy)
        var totalSessions = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since)
            .CountAsync();

        // Get popular apps
        var topApps = await _dbContext.AppRequests
            .Where(r => r.RequestedDate >= since)
            .GroupBy(r => r.AppId)
            .Select(g => new { AppId = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(10)
            .ToListAsync();

        var apps = await _dbContext.Apps
            .Where(a => topApps.Select(t => t.AppId).Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.DisplayName);

        // As with the slowest endpoints, Path falls back to the AppId when no matching app is
        // found.
        var topPages = topApps.Select(t => new PopularPage
        {
            Path = apps.TryGetValue(t.AppId, out var name) ? name : t.AppId,
            Views = t.Count
        }).ToList();

        // TotalSessions and PageViews both equal the raw request count, so one user with 5
        // requests counts as 1 unique user, 5 sessions and 5 views.
        return new UsageMetrics
        {
            UniqueUsers = uniqueUsers,
            TotalSessions = totalSessions,
            PageViews = totalSessions, // Same as total sessions for this use case
            TopPages = topPages
        };
    }

    private async Task<DependencyMetrics> GetDependencyMetricsAsync(int timeRangeMinutes)
    {
        var since = DateTime.UtcNow.AddMinutes(-timeRangeMinutes);

        // Get Graph API call count from audit logs
        var auditLogCount = await _dbContext.AuditLogs
            .Where(a => a.Timestamp >= since)
            .CountAsync();

        // Any audit action whose text contains "Sync" is counted as a Graph call.
        var graphApiCalls = await _dbContext.AuditLogs
            .Where(a => a.Timestamp >= since && a.Action.Contains("Sync"))
            .CountAsync();

        // The SQL entry counts every audit log in the window, including the Sync entries.
        var dependencies = new List<DependencySummary>
        {
            new DependencySummary
            {
                Name = "Microsoft Graph API",
                Type = "HTTP",
                CallCount = graphApiCalls,
                SuccessRate = 100, // Assume success since we don't track failures
                AverageDurationMs = 0
            },
            new DependencySummary
            {
                Name = "SQL Database",
                Type = "SQL",
                CallCount = auditLogCount,
                SuccessRate = 100,
                AverageDurationMs = 0
            }
        };

        // TotalCalls adds both counts, so Sync entries appear twice; 50 audit logs with 8 Sync
        // actions give 58.
        return new DependencyMetrics
        {
            Dependencies = dependencies,
            TotalCalls = auditLogCount + graphApiCalls,
            OverallSuccessRate = 100
        };
    }

    private async Task<HealthCheck> CheckDatabaseAsync()
    {
        // The stopwatch covers only the connection attempt and is stopped in both branches, so
        // LatencyMs reports how long the probe took to succeed, fail or throw.
        var sw = Stopwatch.StartNew();
        try
        {
            // Simple connectivity check
            var connected = await _dbContext.Database.CanConnectAsync();
            sw.Stop();

            return new HealthCheck
            {
                Name = "Database",
                Status = connected ? "Healthy" : "Unhealthy",
                Message = connected ? "Connected successfully" : "Cannot connect to the database",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Any exception is logged and turned into an Unhealthy check that carries the
            // exception message, so GetHealthStatusAsync receives a result instead of an error.
            _logger.LogError(ex, "Database health check failed");
            return new HealthCheck
            {
                Name = "Database",
                Status = "Unhealthy",
                Message = ex.Message,
                LatencyMs = sw.ElapsedMilliseconds
            };
        }
    }
}
