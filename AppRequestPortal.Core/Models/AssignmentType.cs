/*
 * Assignment targets: User at zero, the default value, and Device at one.
 */
namespace AppRequestPortal.Core.Models;

public enum AssignmentType
{
    User = 0,
    Device = 1
}
