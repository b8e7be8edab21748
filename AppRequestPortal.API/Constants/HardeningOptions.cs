namespace AppRequestPortal.API.Constants;

/// <summary>
/// Size limits applied to uploads.
/// </summary>
public static class HardeningOptions
{
    /// <summary>
    /// The largest package or app icon accepted, in bytes after base64 decoding.
    /// </summary>
    public const int MaxPackageIconUploadBytes = 1024 * 1024;
}
