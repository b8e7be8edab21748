/*
 * Seven update deployment states; Packaging at zero is the default value.
 */
namespace AppRequestPortal.Core.Models;

public enum UpdateDeploymentStatus
{
    Packaging = 0,
    InProgress = 1,
    Paused = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5,
    RolledBack = 6
}
