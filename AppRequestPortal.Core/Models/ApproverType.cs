/*
 * Three approver kinds; Designated at zero is the enum's default value.
 */
namespace AppRequestPortal.Core.Models;

public enum ApproverType
{
    Designated = 0,
    Manager = 1,
    Admin = 2
}
