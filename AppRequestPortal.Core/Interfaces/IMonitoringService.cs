namespace AppRequestPortal.Core.Interfaces
{
    /// <summary>
    /// Service interface for querying monitoring and analytics data from Application Insights
    /// </summary>
    public interface IMonitoringService
    {
        /// <summary>
        /// Gets error metrics for a specified time period
        /// </summary>
        /// <param name="startTime">Start of the time period</param>
        /// <param name="endTime">End of the time period</param>
        /// <param name="environment">Optional environment filter (dev, uat, prod)</param>
        /// <returns>Error metrics including total errors, error rate, top errors, and trends</returns>
        Task<ErrorMetrics> GetErrorMetricsAsync(DateTime startTime, DateTime endTime, string? environment = null);

        /// <summary>
        /// Gets application usage metrics for a specified time period
        /// </summary>
        /// <param name="startTime">Start of the time period</param>
        /// <param name="endTime">End of the time period</param>
        /// <param name="environment">Optional environment filter (dev, uat, prod)</param>
        /// <returns>Usage metrics including unique users, sessions, page views, and popular pages</returns>
        Task<UsageMetrics> GetUsageMetricsAsync(DateTime startTime, DateTime endTime, string? environment = null);

        /// <summary>
        /// Gets dependency (external service) performance metrics
        /// </summary>
        /// <param name="startTime">Start of the time period</param>
        /// <param name="endTime">End of the time period</param>
        /// <param name="environment">Optional environment filter (dev, uat, prod)</param>
        /// <returns>Dependency metrics including SQL, HTTP calls, and AD operations performance</returns>
        Task<DependencyMetrics> GetDependencyMetricsAsync(DateTime startTime, DateTime endTime, string? environment = null);

        /// <summary>
        /// Gets overall application health status
        /// </summary>
        /// <param name="environment">Optional environment filter (dev, uat, prod)</param>
        /// <returns>Health status including overall status, uptime percentage, and individual checks</returns>
        Task<AppHealthStatus> GetHealthStatusAsync(string? environment = null);
    }

    /// <summary>
    /// Error metrics data
    /// </summary>
    public record ErrorMetrics
    {
        public int TotalErrors { get; init; }
        public double ErrorRate { get; init; }
        /// <summary>
        /// Lists start empty so consumers can enumerate without null checks. Record equality
        /// compares list references, not contents, so two metrics with identical entries in
        /// separate lists are unequal.
        /// </summary>
        public List<ErrorSummary> TopErrors { get; init; } = new();
        public List<ErrorTrend> ErrorTrends { get; init; } = new();
    }

    /// <summary>
    /// Summary of a specific error type
    /// </summary>
    public record ErrorSummary
    {
        public string ExceptionType { get; init; }
        public string Message { get; init; }
        public int Count { get; init; }
        /// <summary>
        /// Nullable, so a summary can be built without a timestamp for the last occurrence.
        /// </summary>
        public DateTime? LastOccurred { get; init; }
    }

    /// <summary>
    /// Error trend data point
    /// </summary>
    public record ErrorTrend
    {
        public DateTime Date { get; init; }
        public int Count { get; init; }
    }

    /// <summary>
    /// Usage metrics data
    /// </summary>
    public record UsageMetrics
    {
        public int UniqueUsers { get; init; }
        public int TotalSessions { get; init; }
        public int PageViews { get; init; }
        /// <summary>
        /// Starts empty, so callers can enumerate it when no pages were recorded.
        /// </summary>
        public List<PopularPage> TopPages { get; init; } = new();
    }

    /// <summary>
    /// Popular page data
    /// </summary>
    public record PopularPage
    {
        public string Path { get; init; }
        public int Views { get; init; }
    }

    /// <summary>
    /// Dependency performance metrics
    /// </summary>
    public record DependencyMetrics
    {
        /// <summary>
        /// Starts empty, so a period with no calls still enumerates safely.
        /// </summary>
        public List<DependencySummary> Dependencies { get; init; } = new();
        public int TotalCalls { get; init; }
        public double OverallSuccessRate { get; init; }
    }

    /// <summary>
    /// Summary of a specific dependency
    /// </summary>
    public record DependencySummary
    {
        public string Name { get; init; }
        public string Type { get; init; } // SQL, HTTP, etc.
        public double AverageDurationMs { get; init; }
        public int CallCount { get; init; }
        public double SuccessRate { get; init; }
    }

    /// <summary>
    /// Overall application health status
    /// </summary>
    public record AppHealthStatus
    {
        /// <summary>
        /// A freshly constructed status reports Healthy with 100 percent uptime even when no checks
        /// have run, so producers must set these explicitly for any other outcome.
        /// </summary>
        public string Status { get; init; } = "Healthy"; // Healthy, Degraded, Unhealthy
        /// <summary>
        /// The default of 100 puts this on a 0–100 percent scale, not a 0–1 fraction.
        /// </summary>
        public double UptimePercentage { get; init; } = 100;
        /// <summary>
        /// Evaluated once per new instance, in UTC. A copy made with a `with` expression keeps the
        /// source's timestamp unless LastChecked is set again.
        /// </summary>
        public DateTime LastChecked { get; init; } = DateTime.UtcNow;
        public List<HealthCheck> Checks { get; init; } = new();
    }

    /// <summary>
    /// One health check and how it went
    /// </summary>
    public record HealthCheck
    {
        public string Name { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty; // Healthy, Degraded, Unhealthy
        public string? Message { get; init; }
        public long LatencyMs { get; init; }
    }
}
