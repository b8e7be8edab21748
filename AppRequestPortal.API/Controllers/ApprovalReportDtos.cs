/*
 * Records that carry one approval report: request counts by state, an average approval time in
 * hours, and ranked or recent lists of approvers, apps, approvals and rejections. Properties are
 * init-only, so values are fixed once an instance is built, and lists and strings start empty
 * rather than null.
 */
namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Root of the report; each list property holds one of the other records below, so one instance
/// carries the whole report.
/// </summary>
public record ApprovalReportDto
{
    public List<TopApproverDto> TopApprovers { get; init; } = new();
    public int PendingApprovalsCount { get; init; }
    public int RejectedCount { get; init; }
    public int ApprovedCount { get; init; }
    public double AverageApprovalTimeHours { get; init; }
    public List<RejectionReasonDto> RejectionReasons { get; init; } = new();
    public List<TopApprovedAppDto> TopApprovedApps { get; init; } = new();
    public List<RecentApprovalDto> RecentApprovals { get; init; } = new();
    public List<RecentRejectionDto> RecentRejections { get; init; } = new();
}

public record TopApprovedAppDto
{
    public string AppId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    public int ApprovalCount { get; init; }
}

public record RecentApprovalDto
{
    public string RequestId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string RequesterName { get; init; } = string.Empty;
    public string RequesterEmail { get; init; } = string.Empty;
    public string ApproverName { get; init; } = string.Empty;
    public string ApproverEmail { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the strings, this has no default, so an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime ApprovedDate { get; init; }
}

public record RecentRejectionDto
{
    public string RequestId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string RequesterName { get; init; } = string.Empty;
    public string RequesterEmail { get; init; } = string.Empty;
    public string RejectorName { get; init; } = string.Empty;
    public string RejectorEmail { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public DateTime RejectedDate { get; init; }
}

public record TopApproverDto
{
    public string ApproverEmail { get; init; } = string.Empty;
    public string ApproverDisplayName { get; init; } = string.Empty;
    public int ApprovalCount { get; init; }
    /// <summary>
    /// Nests a second level of lists: each top approver carries its own app summaries inside
    /// TopApprovers.
    /// </summary>
    public List<ApprovedAppSummaryDto> RecentApprovedApps { get; init; } = new();
}
