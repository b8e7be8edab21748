// Stand-in for the Windows Installer database API (msi.dll is Windows-only): the members the portal
// calls, reading an MSI's Property table with msitools' msiinfo (Debian package msitools).
using System.Diagnostics;

namespace WixToolset.Dtf.WindowsInstaller;

public enum DatabaseOpenMode
{
    ReadOnly = 0
}

/// <summary>
/// A Windows Installer database could not be opened or read.
/// </summary>
public class InstallerException : Exception
{
    public InstallerException(string message) : base(message) { }
}

/// <summary>
/// An MSI database opened for reading; its Property table is read once, when it is opened.
/// </summary>
public class Database : IDisposable
{
    private readonly Dictionary<string, string> _properties;

    public Database(string path, DatabaseOpenMode openMode)
    {
        var start = new ProcessStartInfo("msiinfo") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "export", path, "Property" })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InstallerException("msiinfo could not be started");
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InstallerException($"Cannot open the database: {error.Trim()}");
        }

        // The export is an .idt table: two header lines and a table line, then Property<TAB>Value rows.
        _properties = output.Split('\n').Skip(3)
            .Select(line => line.TrimEnd('\r').Split('\t', 2))
            .Where(cells => cells.Length == 2)
            .GroupBy(cells => cells[0])
            .ToDictionary(g => g.Key, g => g.First()[1]);
    }

    /// <summary>
    /// The value of a property in the Property table, or null when the table has no such row.
    /// </summary>
    public string? ExecutePropertyQuery(string property) => _properties.GetValueOrDefault(property);

    public void Dispose()
    {
    }
}
