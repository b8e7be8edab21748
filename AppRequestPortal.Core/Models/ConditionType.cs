/*
 * Condition kinds numbered zero to five implicitly, with Never pinned at 99.
 */
namespace AppRequestPortal.Core.Models;

public enum ConditionType
{
    Always = 0,
    CostThreshold,
    CategoryMatch,
    PlatformMatch,
    RequesterDepartment,
    PublisherMatch,
    Never = 99
}
