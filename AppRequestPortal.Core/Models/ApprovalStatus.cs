/*
 * Defines four approval outcomes, from Pending at zero to Skipped at three.
 */
namespace AppRequestPortal.Core.Models;

public enum ApprovalStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Skipped = 3
}
