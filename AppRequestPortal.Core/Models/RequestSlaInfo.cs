/*
 * Shows where one request stands against the SLA: its deadline, elapsed and remaining whole hours,
 * the share of the target used as a double, a breach flag and a status. CompletedDate can be null.
 */
namespace AppRequestPortal.Core.Models;

/// <summary>
/// How a request stands against the approval SLA.
/// </summary>
public class RequestSlaInfo
{
    public string RequestId { get; set; } = string.Empty;
    public DateTime RequestedDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public DateTime SlaDeadline { get; set; }
    public int ElapsedHours { get; set; }
    public int RemainingHours { get; set; }
    public double PercentageUsed { get; set; }
    public bool IsBreached { get; set; }
    public SlaStatus Status { get; set; }
}
