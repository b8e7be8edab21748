/*
 * Five update check outcomes; NotChecked at zero is the default value.
 */
namespace AppRequestPortal.Core.Models;

public enum WingetUpdateCheckStatus
{
    NotChecked = 0,
    Success = 1,
    NotFound = 2,
    FetchFailed = 3,
    ParseFailed = 4,
}
