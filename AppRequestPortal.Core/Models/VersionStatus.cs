/*
 * Four version states; Archived, not Current, sits at zero as the default.
 */
namespace AppRequestPortal.Core.Models;

public enum VersionStatus
{
    Archived = 0,
    Current = 1,
    PendingCleanup = 2,
    Failed = 3
}
