namespace AppRequestPortal.Core.Models;

/// <summary>
/// Platform classification for winget and catalog applications
/// </summary>
public enum AppPlatform
{
    /// <summary>
    /// Unknown is zero, so an unset or default platform value reads as Unknown.
    /// </summary>
    Unknown = 0,
    Windows = 1,
    iOS = 2,
    Android = 3,
    MacOS = 4,
    Web = 5
}
