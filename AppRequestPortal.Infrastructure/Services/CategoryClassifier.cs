/*
 * Maps a collection of free-form tags to one category name by exact, case-insensitive keyword
 * matching against a fixed keyword table. ClassifyFromTags lowercases the tags and counts how many
 * of each category's keywords appear among them. It returns the category with the most hits, or
 * null when nothing matches, and keeps no state beyond the read-only table.
 */
namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Classifies an app into one of a fixed set of categories based on tag keywords.
/// </summary>
public static class CategoryClassifier
{
    /// <summary>
    /// Keywords must stay lowercase, because tags are lowered before lookup but keywords are not. A
    /// tag matches only a whole keyword, so "editor" hits Media, while Developer Tools needs
    /// "code-editor".
    /// </summary>
    private static readonly Dictionary<string, string[]> CategoryKeywords = new()
    {
        ["Developer Tools"] = new[]
        {
            "developer", "development", "ide", "sdk", "compiler", "debugger",
            "git", "programming", "code-editor", "devops", "ci-cd", "build-tool",
            "api", "container", "docker", "kubernetes", "terraform", "vscode"
        },
        ["Productivity"] = new[]
        {
            "office", "productivity", "spreadsheet", "word-processor",
            "presentation", "pdf", "notes", "documents", "email", "calendar",
            "task-management", "project-management", "writing", "text-editor"
        },
        ["Security"] = new[]
        {
            "security", "antivirus", "firewall", "encryption", "vpn",
            "password", "authentication", "malware", "privacy", "certificate",
            "two-factor"
        },
        ["Utilities"] = new[]
        {
            "utility", "utilities", "tool", "system", "backup", "archive",
            "compression", "file-manager", "clipboard", "calculator", "disk",
            "cleanup", "monitor", "benchmark", "diagnostic", "uninstaller"
        },
        ["Communication"] = new[]
        {
            "chat", "messaging", "video-conferencing", "voip", "collaboration",
            "meeting", "teams", "slack", "discord", "telegram", "zoom", "webex"
        },
        ["Web Browsers"] = new[]
        {
            "browser", "web-browser", "chromium", "firefox", "edge"
        },
        ["Media"] = new[]
        {
            "media", "video", "audio", "image", "photo", "music", "player",
            "streaming", "editor", "graphics", "3d", "animation", "recording",
            "codec", "transcoding", "screen-capture"
        },
        ["Networking"] = new[]
        {
            "network", "ftp", "ssh", "dns", "proxy", "remote-desktop", "rdp",
            "terminal-emulator", "telnet", "packet", "wireshark", "putty"
        },
        ["Database"] = new[]
        {
            "database", "sql", "nosql", "mongodb", "postgresql", "mysql",
            "redis", "sqlite", "data-management", "etl"
        },
    };

    /// <summary>
    /// Classify from a set of tags. Returns the best-matching category name, or null if no match.
    /// Counts keyword hits per category and returns the category with the most matches.
    /// </summary>
    public static string? ClassifyFromTags(IEnumerable<string>? tags)
    {
        // Null or empty input returns before any counting.
        if (tags == null || !tags.Any())
            return null;

        // The set collapses duplicates, so repeating a tag cannot raise a category's hit count.
        var lowerTags = tags.Select(t => t.ToLowerInvariant()).ToHashSet();

        // Example: tags Git, Docker and Editor give Developer Tools 2 hits (git, docker) and Media
        // 1 (editor), so Developer Tools wins. On a tie, the stable sort keeps whichever category
        // the dictionary enumerates first.
        var best = CategoryKeywords
            .Select(kvp => (Category: kvp.Key, Hits: kvp.Value.Count(k => lowerTags.Contains(k))))
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits)
            .FirstOrDefault();

        // With no hits anywhere, FirstOrDefault yields a default tuple with Hits 0 and a null
        // Category, which this check turns into null.
        return best.Hits > 0 ? best.Category : null;
    }
}
