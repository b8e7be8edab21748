/*
 * Declares reading portal settings and updating them with the name of the modifying user.
 */
using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

public interface IPortalSettingsService
{
    Task<PortalSettings> GetSettingsAsync();
    Task<PortalSettings> UpdateSettingsAsync(PortalSettings settings, string modifiedBy);
    void ClearCache();
}
