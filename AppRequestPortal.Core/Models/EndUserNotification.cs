/*
 * End-user notification levels: ShowAll is zero, ShowReboot one, HideAll two.
 */
namespace AppRequestPortal.Core.Models;

public enum EndUserNotification
{
    ShowAll = 0,
    ShowReboot = 1,
    HideAll = 2
}
