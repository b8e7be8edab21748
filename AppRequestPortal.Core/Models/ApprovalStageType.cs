/*
 * Defines three approval stage kinds, numbered explicitly from zero to two.
 */
namespace AppRequestPortal.Core.Models;

public enum ApprovalStageType
{
    Manager = 0,
    Linear = 1,
    Pooled = 2
}
