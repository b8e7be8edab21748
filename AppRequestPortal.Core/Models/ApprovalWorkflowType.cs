/*
 * Two workflow kinds: Linear is zero and so the default value, Pooled one.
 */
namespace AppRequestPortal.Core.Models;

public enum ApprovalWorkflowType
{
    Linear = 0,
    Pooled = 1
}
