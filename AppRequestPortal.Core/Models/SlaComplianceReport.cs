/*
 * Sums up SLA results for a period, with breached and at-risk requests listed as RequestSlaInfo
 * entries. Counts are integers, while averages, median and compliance are doubles, and both lists
 * start empty rather than null.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// SLA compliance over a period.
/// </summary>
public class SlaComplianceReport
{
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public int TotalRequests { get; set; }
    public int CompletedWithinSla { get; set; }
    public int BreachedSla { get; set; }
    public int CurrentlyPending { get; set; }
    public int CurrentlyAtRisk { get; set; }
    public double AverageApprovalHours { get; set; }
    public double MedianApprovalHours { get; set; }
    public double CompliancePercentage { get; set; }
    public List<RequestSlaInfo> BreachedRequests { get; set; } = new();
    public List<RequestSlaInfo> AtRiskRequests { get; set; } = new();
}
