/*
 * Install context choice: System at zero is the default, User is one.
 */
namespace AppRequestPortal.Core.Models;

public enum InstallBehavior
{
    System = 0,
    User = 1
}
