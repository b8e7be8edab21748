/*
 * Assignment filter modes: None at zero is the default, then Include, Exclude.
 */
namespace AppRequestPortal.Core.Models;

public enum AssignmentFilterType
{
    None = 0,
    Include = 1,
    Exclude = 2
}
