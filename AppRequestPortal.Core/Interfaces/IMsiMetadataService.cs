using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Reads Windows Installer (MSI) metadata from an MSI file.
/// </summary>
public interface IMsiMetadataService
{
    /// <summary>Read metadata from an MSI at the given path.</summary>
    MsiMetadata Read(string msiPath);
}

public record MsiMetadata(string ProductCode, string ProductName, string ProductVersion, string Manufacturer, bool SuppressesArpEntry);
