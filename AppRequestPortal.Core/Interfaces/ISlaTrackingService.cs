using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Service for SLA tracking and compliance reporting
/// </summary>
public interface ISlaTrackingService
{
    /// <summary>
    /// Returns null when no SLA information exists for the request.
    /// </summary>
    Task<RequestSlaInfo?> GetRequestSlaInfoAsync(string requestId);
    /// <summary>
    /// Both dates are optional; a null date leaves that end of the range open to the default.
    /// </summary>
    Task<SlaComplianceReport> GetComplianceReportAsync(DateTime? startDate = null, DateTime? endDate = null);
    Task<List<RequestSlaInfo>> GetAtRiskRequestsAsync();
    Task<List<RequestSlaInfo>> GetBreachedRequestsAsync();
}
