namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// The usual silent-install switches of each installer type (winget's type names, or a file
/// extension); null where a type has none to give.
/// </summary>
public static class InstallerDefaults
{
    public static string? GetDefaultSilentSwitch(string? installerType) => installerType?.Trim().ToLowerInvariant() switch
    {
        "msi" or "wix" => "/qn /norestart",
        "burn" => "/quiet /norestart",
        "inno" => "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
        "nullsoft" or "nsis" => "/S",
        _ => null
    };
}
