using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Service for retrieving Azure Application Insights metrics and health data
/// </summary>
public interface IMetricsService
{
    /// <summary>
    /// Gets real-time metrics from Azure Application Insights
    /// </summary>
    /// <param name="timeRangeMinutes">Time range in minutes (default 1440 = 24 hours)</param>
    /// <returns>Application Insights metrics or null if not configured/unavailable</returns>
    Task<AppInsightsMetrics?> GetMetricsAsync(int timeRangeMinutes = 1440);

    /// <summary>
    /// Gets overall health status of the application
    /// </summary>
    /// <returns>Health status summary</returns>
    Task<AppHealthStatus> GetHealthStatusAsync();

    /// <summary>
    /// Checks if Application Insights is configured
    /// </summary>
    bool IsConfigured { get; }
}

/// <summary>
/// The portal's figures over a time range.
/// </summary>
public record AppInsightsMetrics
{
    public string TimeRange { get; init; } = string.Empty;
    public DateTime GeneratedAt { get; init; }
    public PerformanceMetrics? Performance { get; init; }
    public ErrorMetrics? Errors { get; init; }
    public UsageMetrics? Usage { get; init; }
    public DependencyMetrics? Dependencies { get; init; }
}

public record PerformanceMetrics
{
    public int TotalRequests { get; init; }
    public int PendingRequests { get; init; }
    public double SuccessRate { get; init; }
    public double AverageResponseTimeMs { get; init; }
    public double P95ResponseTimeMs { get; init; }
    public double P99ResponseTimeMs { get; init; }
    public List<EndpointMetric> SlowestEndpoints { get; init; } = new();
}

public record EndpointMetric
{
    public string Path { get; init; } = string.Empty;
    public int RequestCount { get; init; }
    public double AverageTimeMs { get; init; }
}
