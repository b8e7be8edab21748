/*
 * Six install states; NotApplicable at zero, so it is the default value.
 */
namespace AppRequestPortal.Core.Models;

public enum InstallStatus
{
    NotApplicable = 0,
    PendingInstall = 1,
    Installed = 2,
    InstallFailed = 3,
    Installing = 4,
    Uninstalled = 5
}
