namespace AppRequestPortal.Core.Models;

/// <summary>
/// The outcome of removing old version history.
/// </summary>
public class CleanupResult
{
    public int AppsProcessed { get; set; }
    public int VersionsRemoved { get; set; }
    public long BytesFreed { get; set; }
    public List<string> Errors { get; set; } = new();
}
