/*
 * Six request states; Pending at zero is the enum's default value.
 */
namespace AppRequestPortal.Core.Models;

public enum RequestStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Processing = 3,
    Completed = 4,
    Failed = 5
}
