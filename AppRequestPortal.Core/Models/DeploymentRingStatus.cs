/*
 * Five deployment ring states, numbered zero to four starting from Waiting.
 */
namespace AppRequestPortal.Core.Models;

public enum DeploymentRingStatus
{
    Waiting = 0,
    Scheduled = 1,
    Active = 2,
    Completed = 3,
    Skipped = 4
}
