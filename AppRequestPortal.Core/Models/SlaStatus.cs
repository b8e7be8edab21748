/*
 * Four SLA states, from OnTrack at zero to Completed at three.
 */
namespace AppRequestPortal.Core.Models;

public enum SlaStatus
{
    OnTrack = 0,
    Warning = 1,
    Breached = 2,
    Completed = 3
}
