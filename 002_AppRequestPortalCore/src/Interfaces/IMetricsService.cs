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
