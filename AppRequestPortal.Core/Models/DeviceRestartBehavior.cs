/*
 * Four restart behaviors; BasedOnReturnCode at zero is the default value.
 */
namespace AppRequestPortal.Core.Models;

public enum DeviceRestartBehavior
{
    BasedOnReturnCode = 0,
    Allow = 1,
    Suppress = 2,
    Force = 3
}
