using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Wraps installer files (.exe, .msi, etc.) with PSADT v4 (PowerShell App Deployment Toolkit)
/// deployment scripts and folder structure for Intune Win32 app packaging.
/// </summary>
public class PsadtService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PsadtService> _logger;

    /// <summary>GitHub API endpoint for PSADT v4 releases.</summary>
    private const string PsadtGitHubReleasesApi =
        "https://api.github.com/repos/PSAppDeployToolkit/PSAppDeployToolkit/releases/latest";

    /// <summary>Exact asset filename we look for in the GitHub release.</summary>
    private const string PsadtTemplateAssetName = "PSAppDeployToolkit_Template_v4.zip";

    /// <summary>Blob storage path for the cached template.</summary>
    private const string PsadtBlobName = "psadt-template/PSAppDeployToolkit_Template_v4.zip";

    /// <summary>Default PSADT install command for Intune Win32 app.</summary>
    public const string PsadtInstallCommand = "Invoke-AppDeployToolkit.exe -DeploymentType Install -DeployMode Silent";

    /// <summary>Default PSADT uninstall command for Intune Win32 app.</summary>
    public const string PsadtUninstallCommand = "Invoke-AppDeployToolkit.exe -DeploymentType Uninstall -DeployMode Silent";

    private readonly SemaphoreSlim _downloadLock = new(1, 1);

    public PsadtService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<PsadtService> logger)
    {
        _httpClient = httpClientFactory.CreateClient("PSADT");
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "AppRequestPortal");
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Gets a BlobContainerClient from configured Azure Storage connection string.
    /// Returns null if storage is not configured.
    /// </summary>
    private BlobContainerClient? GetBlobContainerClient()
    {
        var connStr = _configuration["AzureStorage:ConnectionString"];
        if (string.IsNullOrEmpty(connStr))
            return null;

        var containerName = _configuration["AzureStorage:BlobContainer"] ?? "intunewin-packages";
        return new BlobContainerClient(connStr, containerName);
    }

    /// <summary>
    /// Ensures the PSADT v4 template is cached in Azure Blob Storage.
    /// Downloads from the official GitHub releases if not already cached.
    /// Returns true if the template is available in blob storage.
    /// </summary>
    private async Task<bool> EnsureTemplateInBlobAsync(CancellationToken cancellationToken)
    {
        var containerClient = GetBlobContainerClient();
        if (containerClient == null)
        {
            _logger.LogWarning("Azure Storage not configured — cannot cache PSADT template");
            return false;
        }

        var blobClient = containerClient.GetBlobClient(PsadtBlobName);

        if (await blobClient.ExistsAsync(cancellationToken))
        {
            _logger.LogDebug("PSADT template already in blob storage: {BlobName}", PsadtBlobName);
            return true;
        }

        await _downloadLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check after acquiring lock
            if (await blobClient.ExistsAsync(cancellationToken))
                return true;

            _logger.LogInformation("PSADT template not in blob storage. Downloading from official GitHub releases...");

            // Find the actual download URL from the GitHub releases API at runtime
            var downloadUrl = await GetTemplateDownloadUrlAsync(cancellationToken);
            if (string.IsNullOrEmpty(downloadUrl))
            {
                _logger.LogError("Could not find PSADT v4 template download URL from GitHub releases");
                return false;
            }

            _logger.LogInformation("Downloading PSADT v4 template from {Url}", downloadUrl);
            using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Streaming PSADT template to blob: {Size} bytes",
                response.Content.Headers.ContentLength?.ToString("N0") ?? "unknown");

            // Ensure container exists
            await containerClient.CreateIfNotExistsAsync(PublicAccessType.None, cancellationToken: cancellationToken);

            // Stream directly to blob storage
            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await blobClient.UploadAsync(responseStream, overwrite: true, cancellationToken: cancellationToken);

            _logger.LogInformation("Uploaded PSADT template to blob: {BlobName}", PsadtBlobName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download/upload PSADT template");
            return false;
        }
        finally
        {
            _downloadLock.Release();
        }
    }

    /// <summary>
    /// Downloads the PSADT template from Azure Blob Storage and extracts it locally.
    /// Returns the local path to the extracted template root (containing Invoke-AppDeployToolkit.exe).
    /// </summary>
    private async Task<string?> ExtractTemplateToLocalAsync(string workDir, CancellationToken cancellationToken)
    {
        var containerClient = GetBlobContainerClient();
        if (containerClient == null)
            return null;

        var blobClient = containerClient.GetBlobClient(PsadtBlobName);

        // Download to temp directory
        var zipPath = Path.Combine(workDir, "psadt-template.zip");

        _logger.LogDebug("Downloading PSADT template from blob to {ZipPath}", zipPath);
        using var downloadStream = File.Create(zipPath);
        await blobClient.DownloadToAsync(downloadStream, cancellationToken);
        downloadStream.Close();

        var extractDir = Path.Combine(workDir, "psadt-extracted");
        ZipFile.ExtractToDirectory(zipPath, extractDir);

        // Find the Invoke-AppDeployToolkit.exe — might be in a subdirectory
        var templateRoot = FindTemplateRoot(extractDir);
        if (templateRoot == null)
        {
            _logger.LogError("Could not find Invoke-AppDeployToolkit.exe in extracted PSADT archive");
            return null;
        }

        // Clean up zip
        File.Delete(zipPath);

        return templateRoot;
    }

    /// <summary>
    /// Gets the download URL for the PSADT v4 template zip from GitHub releases API.
    /// </summary>
    private async Task<string?> GetTemplateDownloadUrlAsync(CancellationToken cancellationToken)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, PsadtGitHubReleasesApi);
            request.Headers.Add("Accept", "application/vnd.github.v3+json");
            var response = await _httpClient.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GitHub releases API returned {StatusCode}", response.StatusCode);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.TryGetProperty("assets", out var assets))
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    var name = asset.GetProperty("name").GetString();
                    if (name != null && name.Equals(PsadtTemplateAssetName, StringComparison.OrdinalIgnoreCase))
                    {
                        return asset.GetProperty("browser_download_url").GetString();
                    }
                }

                _logger.LogWarning("PSADT template asset '{AssetName}' not found in latest release. Available: {Assets}",
                    PsadtTemplateAssetName,
                    string.Join(", ", assets.EnumerateArray().Select(a => a.GetProperty("name").GetString())));
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query GitHub releases API for PSADT template");
            return null;
        }
    }

    /// <summary>
    /// Finds the directory containing Invoke-AppDeployToolkit.exe within the extracted archive.
    /// </summary>
    private string? FindTemplateRoot(string extractedDir)
    {
        var directPath = Path.Combine(extractedDir, "Invoke-AppDeployToolkit.exe");
        if (File.Exists(directPath))
            return extractedDir;

        foreach (var subDir in Directory.GetDirectories(extractedDir, "*", SearchOption.AllDirectories))
        {
            var exePath = Path.Combine(subDir, "Invoke-AppDeployToolkit.exe");
            if (File.Exists(exePath))
                return subDir;
        }

        return null;
    }

    /// <summary>
    /// Wraps an installer (.exe, .msi) in the PSADT v4 deployment framework.
    /// Downloads the PSADT template from GitHub on first use, caches in blob storage.
    /// Copies the PSADT template, places the installer in Files/, and generates a
    /// proper Deploy-Application.ps1 script.
    /// </summary>
    /// <param name="installerPath">Path to the original installer file</param>
    /// <param name="workDir">Temporary working directory for extraction</param>
    /// <param name="packageName">Application name</param>
    /// <param name="publisher">Application publisher</param>
    /// <param name="installerType">Installer type (exe, msi, msix, etc.)</param>
    /// <param name="silentSwitch">Silent install switch</param>
    /// <param name="cancellationToken"></param>
    /// <returns>Path to the generated PSADT deployment folder</returns>
    public async Task<string> WrapInstallerAsync(
        string installerPath,
        string workDir,
        string packageName,
        string publisher,
        string installerType,
        string? silentSwitch,
        CancellationToken cancellationToken = default)
    {
        // Ensure PSADT template is cached in blob storage (downloads from GitHub on first use)
        if (!await EnsureTemplateInBlobAsync(cancellationToken))
        {
            throw new InvalidOperationException(
                "PSADT v4 template could not be downloaded from GitHub or Azure Storage is not configured. " +
                "Check network connectivity and AzureStorage:ConnectionString config.");
        }

        // Download template from blob storage and extract locally
        var templateDir = await ExtractTemplateToLocalAsync(workDir, cancellationToken);
        if (templateDir == null)
        {
            throw new InvalidOperationException("Failed to extract PSADT template from blob storage.");
        }

        var psadtDir = Path.Combine(workDir, "psadt");
        Directory.CreateDirectory(psadtDir);

        _logger.LogInformation(
            "Wrapping {Installer} in PSADT v4 deployment folder at {PsadtDir}",
            Path.GetFileName(installerPath), psadtDir);

        // Copy the entire PSADT template into our deployment folder
        CopyDirectory(templateDir, psadtDir);
        _logger.LogInformation("Copied PSADT template to {PsadtDir}", psadtDir);

        // Create Files/ subfolder if it doesn't exist
        var filesDir = Path.Combine(psadtDir, "Files");
        Directory.CreateDirectory(filesDir);

        // Copy the installer into Files/
        var installerFileName = Path.GetFileName(installerPath);
        var targetInstaller = Path.Combine(filesDir, installerFileName);
        File.Copy(installerPath, targetInstaller, overwrite: true);
        _logger.LogInformation("Copied installer {FileName} to PSADT Files/ directory", installerFileName);

        // Generate the Deploy-Application.ps1
        var deployScript = GenerateDeployScript(
            installerFileName, packageName, publisher, installerType, silentSwitch);

        var scriptPath = Path.Combine(psadtDir, "Deploy-Application.ps1");
        await File.WriteAllTextAsync(scriptPath, deployScript, cancellationToken);
        _logger.LogInformation("Generated Deploy-Application.ps1 for {PackageName}", packageName);

        return psadtDir;
    }

    /// <summary>
    /// Generates the PSAppDeployToolkit v4 Deploy-Application.ps1 script.
    /// Uses $dirFiles (PSADT v4 variable for the Files/ folder).
    /// </summary>
    private string GenerateDeployScript(
        string installerFileName,
        string appName,
        string publisher,
        string installerType,
        string? silentSwitch)
    {
        var ext = Path.GetExtension(installerFileName).ToLowerInvariant();
        var escapedFileName = EscapeForDoubleQuotedString(installerFileName);
        var safeAppName = Win32AppService.EscapeForSingleQuotedString(appName);
        var safePublisher = Win32AppService.EscapeForSingleQuotedString(publisher ?? "");
        var safeSilentSwitch = Win32AppService.EscapeForSingleQuotedString(silentSwitch ?? InstallerDefaults.GetDefaultSilentSwitch(installerType)
            ?? InstallerDefaults.GetDefaultSilentSwitch(ext.TrimStart('.')) ?? "/S /silent");
        // In the comment block at the top, "#>" would end the comment early
        var commentAppName = safeAppName.Replace("#>", "# >");
        var commentPublisher = safePublisher.Replace("#>", "# >");

        string mainCommand, uninstallCommand;

        if (ext == ".msi")
        {
            if (!string.IsNullOrEmpty(silentSwitch) && !IsMsiDefaultSwitch(silentSwitch))
            {
                // User provided a non-default MSI switch — pass it as additional parameters
                mainCommand = $"        Execute-MSI -Action Install -Path \"$dirFiles\\{escapedFileName}\" -AddParameters '{safeSilentSwitch}'";
            }
            else
            {
                // Default MSI install
                mainCommand = $"        Execute-MSI -Action Install -Path \"$dirFiles\\{escapedFileName}\"";
            }
            uninstallCommand = $"        Execute-MSI -Action Uninstall -Path \"$dirFiles\\{escapedFileName}\"";
        }
        else
        {
            mainCommand = $"        Execute-Process -Path \"$dirFiles\\{escapedFileName}\" -Parameters '{safeSilentSwitch}' -WaitForMsiExec";
            uninstallCommand = BuildRegistryUninstallSection(safeAppName);
        }

        return $@"<#
.SYNOPSIS
    PSAppDeployToolkit - Deploy {commentAppName}
    Auto-generated by AppRequestPortal

.DESCRIPTION
    Installs/uninstalls {commentAppName} using PSAppDeployToolkit v4.
    Publisher: {commentPublisher}
    Installer Type: {installerType ?? "unknown"}
#>

[CmdletBinding()]
Param (
    [Parameter(Mandatory = $false)]
    [ValidateSet('Install', 'Uninstall', 'Repair')]
    [String]$DeploymentType = 'Install',
    [Parameter(Mandatory = $false)]
    [ValidateSet('Interactive', 'Silent', 'NonInteractive')]
    [String]$DeployMode = 'Interactive',
    [Parameter(Mandatory = $false)]
    [switch]$AllowRebootPassThru,
    [Parameter(Mandatory = $false)]
    [switch]$TerminalServerMode,
    [Parameter(Mandatory = $false)]
    [switch]$DisableLogging
)

Try {{
    ## Set the script execution policy for this process
    Try {{ Set-ExecutionPolicy -ExecutionPolicy 'ByPass' -Scope 'Process' -Force -ErrorAction 'Stop' }} Catch {{}}

    ##*===============================================
    ##* VARIABLE DECLARATION
    ##*===============================================
    [String]$appVendor = '{safePublisher}'
    [String]$appName = '{safeAppName}'
    [String]$appVersion = ''
    [String]$appArch = ''
    [String]$appLang = 'EN'
    [String]$appRevision = '01'
    [String]$appScriptVersion = '1.0.0'
    [String]$appScriptDate = '{DateTime.UtcNow:yyyy-MM-dd}'
    [String]$appScriptAuthor = 'AppRequestPortal'

    ##*===============================================
    ##* INSTALLATION
    ##*===============================================

    If ($DeploymentType -ieq 'Install') {{
        ##*===============================================
        ##* PRE-INSTALLATION
        ##*===============================================
        [String]$installPhase = 'Pre-Installation'

        ## Show Welcome Message, close apps if required
        # Show-InstallationWelcome -CloseApps '{GetProcessName(installerFileName)}' -CheckDiskSpace -PersistPrompt

        ##*===============================================
        ##* INSTALLATION
        ##*===============================================
        [String]$installPhase = 'Installation'

{mainCommand}

        ##*===============================================
        ##* POST-INSTALLATION
        ##*===============================================
        [String]$installPhase = 'Post-Installation'
    }}

    ##*===============================================
    ##* UNINSTALLATION
    ##*===============================================

    ElseIf ($DeploymentType -ieq 'Uninstall') {{
        [String]$installPhase = 'Uninstallation'

{uninstallCommand}
    }}

    ##*===============================================
    ##* REPAIR
    ##*===============================================

    ElseIf ($DeploymentType -ieq 'Repair') {{
        [String]$installPhase = 'Repair'
        ## Repair is the same as install
{mainCommand}
    }}
}}
Catch {{
    [Int32]$mainExitCode = 60001
    [String]$mainErrorMessage = ""$(Resolve-Error)""
    Write-Error -Message $mainErrorMessage
    Exit $mainExitCode
}}
";
    }

    /// <summary>
    /// Checks if an MSI silent switch is one of the standard quiet switches (i.e. no need for custom override).
    /// </summary>
    private static string EscapeForDoubleQuotedString(string value)
    {
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (c is '`' or '$' or '"' or '\u201C' or '\u201D' or '\u201E')
                sb.Append('`');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static bool IsMsiDefaultSwitch(string silentSwitch)
    {
        return silentSwitch.Trim().ToLowerInvariant() switch
        {
            "/qn" or "/qn /norestart" or "/quiet" or "/quiet /norestart" or "/qn /norestart /log" or "/qb!" or "/qb! /norestart" => true,
            _ => false,
        };
    }

    private static string BuildRegistryUninstallSection(string appName)
    {
        return $@"        ## Find and run the uninstall string from registry
        $regPaths = @(
            'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*',
            'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
        )
        $app = Get-ItemProperty $regPaths -ErrorAction SilentlyContinue | Where-Object {{ $_.DisplayName -like '*{appName}*' }} | Select-Object -First 1
        if ($app.QuietUninstallString) {{
            Execute-Process -Path 'cmd.exe' -Parameters ""/c $($app.QuietUninstallString)"" -WaitForMsiExec
        }} elseif ($app.UninstallString) {{
            Execute-Process -Path 'cmd.exe' -Parameters ""/c $($app.UninstallString) /S /silent /quiet"" -WaitForMsiExec
        }}";
    }

    private static string GetProcessName(string installerFileName)
    {
        var baseName = Path.GetFileNameWithoutExtension(installerFileName);
        var cleaned = System.Text.RegularExpressions.Regex.Replace(
            baseName, @"[_-]?(x64|x86|arm64|setup|installer|install|win|windows).*",
            "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return cleaned;
    }

    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
            CopyDirectory(subDir, destSubDir);
        }
    }
}
