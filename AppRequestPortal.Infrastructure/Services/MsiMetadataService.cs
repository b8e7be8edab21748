using AppRequestPortal.Core.Interfaces;
using Microsoft.Extensions.Logging;
using WixToolset.Dtf.WindowsInstaller;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Reads an MSI's metadata via WiX Toolset DTF. Used by the windows-app package creation flow
/// to pre-populate Detection settings (especially ProductCode for the "Detect from MSI" option)
/// without the operator having to type identifiers manually.
///
/// Note: WixToolset.Dtf.WindowsInstaller is a Windows-only P/Invoke binding to msi.dll. It
/// will throw on Linux/macOS hosts.
/// </summary>
public class MsiMetadataService : IMsiMetadataService
{
    private readonly ILogger<MsiMetadataService> _logger;

    public MsiMetadataService(ILogger<MsiMetadataService> logger)
    {
        _logger = logger;
    }

    public MsiMetadata Read(string msiPath)
    {
        if (!File.Exists(msiPath))
        {
            throw new FileNotFoundException("MSI file not found.", msiPath);
        }

        try
        {
            // Opened read-only so reading metadata never writes to the uploaded file; disposing
            // releases the msi.dll handle even when a check below throws.
            using var database = new Database(msiPath, DatabaseOpenMode.ReadOnly);

            // A missing property comes back as null, so each value is defaulted to an empty string
            // so Trim and the checks below never see null.
            var productCode    = database.ExecutePropertyQuery("ProductCode") ?? "";
            var productName    = database.ExecutePropertyQuery("ProductName") ?? "";
            var productVersion = database.ExecutePropertyQuery("ProductVersion") ?? "";
            var manufacturer   = database.ExecutePropertyQuery("Manufacturer") ?? "";
            // ARPSYSTEMCOMPONENT=1 in the MSI's Property table tells Windows Installer to set
            // the same flag on the uninstall registry key, hiding the app from Control Panel's
            // Programs and Features view. Only the explicit value "1" means hidden.
            var arpSystemComponent = database.ExecutePropertyQuery("ARPSYSTEMCOMPONENT") ?? "";

            // ProductCode and ProductName are required, while version and manufacturer may be left
            // empty.
            if (string.IsNullOrWhiteSpace(productCode))
            {
                throw new InvalidOperationException(
                    "MSI Property table is missing ProductCode — file may be corrupted or not a valid Windows Installer database.");
            }
            if (string.IsNullOrWhiteSpace(productName))
            {
                throw new InvalidOperationException(
                    "MSI Property table is missing ProductName — required to generate a detection script.");
            }

            // Compared after trimming, so " 1" counts as hidden, but "0", an empty value or any
            // other text means the entry stays visible.
            var suppresses = arpSystemComponent.Trim() == "1";

            // Every field is trimmed, so stray whitespace from the Property table never reaches
            // the detection settings or the log.
            var meta = new MsiMetadata(productCode.Trim(), productName.Trim(),
                productVersion.Trim(), manufacturer.Trim(), suppresses);

            _logger.LogInformation(
                "Parsed MSI {Path}: ProductCode={ProductCode} ProductName='{ProductName}' Version='{Version}' Publisher='{Publisher}' SuppressesArpEntry={Suppresses}",
                msiPath, meta.ProductCode, meta.ProductName, meta.ProductVersion, meta.Manufacturer,
                meta.SuppressesArpEntry);

            return meta;
        }
        catch (InstallerException ie)
        {
            // Only InstallerException is rewrapped with an upload-oriented message; the
            // missing-property errors above pass through unchanged.
            _logger.LogWarning(ie, "Failed to open MSI database at {Path}", msiPath);
            throw new InvalidOperationException(
                "The uploaded file is not a valid Windows Installer database (.msi). " +
                "Verify the file isn't a setup.exe wrapper or compressed archive.", ie);
        }
    }
}
