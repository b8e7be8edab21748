namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Summary of an approved app with its approval date
/// </summary>
public record ApprovedAppSummaryDto
{
    /// <summary>
    /// Defaults to an empty string rather than null when not set.
    /// </summary>
    public string AppId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    /// <summary>
    /// If left unset this stays DateTime.MinValue, since DateTime cannot be null.
    /// </summary>
    public DateTime ApprovedDate { get; init; }
}

/// <summary>
/// Rejection reason statistics
/// </summary>
public record RejectionReasonDto
{
    public string Reason { get; init; } = string.Empty;
    public int Count { get; init; }
}

/// <summary>
/// Trending analysis report with time-series and breakdown data
/// </summary>
public record TrendingReportDto
{
    public int Days { get; init; }
    /// <summary>
    /// Both lists start empty rather than null, so a report with no points or top apps serializes
    /// them as empty arrays.
    /// </summary>
    public List<TrendingDataPoint> DataPoints { get; init; } = new();
    public List<TopAppDto> TopApps { get; init; } = new();
    /// <summary>
    /// Starts as a new all-zero distribution, so a report that never sets it still carries zero
    /// counts instead of null.
    /// </summary>
    public StatusDistributionDto StatusDistribution { get; init; } = new();
    public InstallStatusDistributionDto InstallStatusDistribution { get; init; } = new();
}

/// <summary>
/// A single data point in the trending analysis tracking multiple statuses
/// </summary>
public record TrendingDataPoint
{
    public DateTime Date { get; init; }
    public int Requested { get; init; }
    public int Completed { get; init; }
    public int Pending { get; init; }
    public int Rejected { get; init; }
    public int Installed { get; init; }
    public int InstallFailed { get; init; }
}

/// <summary>
/// Top requested app information
/// </summary>
public record TopAppDto
{
    public string AppId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public int RequestCount { get; init; }
}

/// <summary>
/// Distribution of requests by status
/// </summary>
public record StatusDistributionDto
{
    public int Pending { get; init; }
    public int Approved { get; init; }
    public int Completed { get; init; }
    public int Rejected { get; init; }
    public int Failed { get; init; }
}

/// <summary>
/// Distribution of the final app installation process
/// </summary>
public record InstallStatusDistributionDto
{
    public int PendingInstall { get; init; }
    public int Installing { get; init; }
    public int Installed { get; init; }
    public int InstallFailed { get; init; }
}
