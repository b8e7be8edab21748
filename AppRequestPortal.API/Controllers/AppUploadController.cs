using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Custom MSI upload flow.
///
/// Two-step process because we want to inspect the MSI's ProductCode and ARP
/// metadata BEFORE committing to a Win32 publish. That way:
///   - MSIs that set ARPSYSTEMCOMPONENT=1 can be flagged up-front so the admin
///     knows the auto-generated detection script won't match anything.
///   - Bad/non-MSI uploads can be rejected before we waste a packaging cycle on
///     them.
/// </summary>
[ApiController]
[Route("api/admin/app-upload")]
[Authorize]
public class AppUploadController : ControllerBase
{
    private readonly IWin32AppService _win32AppService;
    private readonly IMsiMetadataService _msiMetadataService;
    private readonly IPortalSettingsService _settingsService;
    private readonly IAzureADService _azureADService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AppUploadController> _logger;
    private readonly BlobContainerClient _blobContainerClient;

    public AppUploadController(
        IWin32AppService win32AppService,
        IMsiMetadataService msiMetadataService,
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        IConfiguration configuration,
        ILogger<AppUploadController> logger)
    {
        _win32AppService = win32AppService;
        _msiMetadataService = msiMetadataService;
        _settingsService = settingsService;
        _azureADService = azureADService;
        _configuration = configuration;
        _logger = logger;

        var connectionString = _configuration["AzureStorage:ConnectionString"];
        if (!string.IsNullOrEmpty(connectionString))
        {
            var containerName = _configuration["AzureStorage:BlobContainer"] ?? "intunewin-packages";
            var client = new BlobServiceClient(connectionString);
            _blobContainerClient = client.GetBlobContainerClient(containerName);
        }
    }

    private string? GetUserId()
        => User.FindFirstValue("oid")
           ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier")
           ?? User.FindFirstValue(ClaimTypes.NameIdentifier);

    private string? GetUserEmail()
        => User.FindFirstValue("preferred_username")
           ?? User.FindFirstValue(ClaimTypes.Email)
           ?? User.FindFirstValue(ClaimTypes.Upn);

    private async Task<bool> IsAdminAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;
        if (string.IsNullOrEmpty(adminGroupId))
        {
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }

        // With no admin group set in either place, nobody is an admin.
        if (string.IsNullOrEmpty(adminGroupId))
        {
            return false;
        }

        var userId = GetUserId();
        if (string.IsNullOrEmpty(userId))
        {
            return false;
        }

        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>
    /// Step 1 — upload the MSI to blob storage and return the parsed metadata so
    /// the admin can confirm before publishing.
    /// </summary>
    [HttpPost("inspect")]
    [RequestSizeLimit(MaxUploadBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    public async Task<IActionResult> Inspect([FromForm] IFormFile file)
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { error = "Admin access required." });
        }

        if (_blobContainerClient == null)
        {
            return StatusCode(500, new
            {
                error = "Blob storage is not configured. Custom MSI upload requires Azure Storage."
            });
        }

        if (file == null || file.Length == 0)
        {
            return BadRequest(new { error = "No file uploaded." });
        }

        if (file.Length > MaxUploadBytes)
        {
            return BadRequest(new { error = $"File exceeds the {MaxUploadBytes / (1024 * 1024)} MB upload limit." });
        }

        // MSI only. EXE wrappers, MST transforms and MSP patches are not supported yet.
        if (!file.FileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new
            {
                error = "Only .msi files are supported in this release. EXE wrappers, transforms (.mst), and patches (.msp) are not yet supported."
            });
        }

        // Use a fresh per-upload job id for both the blob path and the eventual JobId,
        // so the blob lives under custom-uploads/{jobId}/{filename}.msi.
        var jobId = Guid.NewGuid().ToString();

        var safeFileName = string.Join("_", file.FileName.Split(Path.GetInvalidFileNameChars()));
        var blobName = $"custom-uploads/{jobId}/{safeFileName}";

        var blobClient = _blobContainerClient.GetBlobClient(blobName);
        _logger.LogInformation(
            "Inspecting uploaded MSI: {FileName} ({Size} bytes) → blob {BlobName}",
            file.FileName, file.Length, blobName);

        await using (var stream = file.OpenReadStream())
        {
            await blobClient.UploadAsync(stream, overwrite: true);
        }

        // Download the blob to a temp file so we can read the MSI tables.
        var tempPath = Path.Combine(Path.GetTempPath(), $"msi-inspect-{jobId}.msi");
        try
        {
            await blobClient.DownloadToAsync(tempPath);
            var metadata = _msiMetadataService.Read(tempPath);

            return Ok(new
            {
                blobUrl = blobClient.Uri.ToString(),
                jobId,
                msi = new
                {
                    productCode = metadata.ProductCode,
                    productName = metadata.ProductName,
                    productVersion = metadata.ProductVersion,
                    manufacturer = metadata.Manufacturer,
                    suppressesArpEntry = metadata.SuppressesArpEntry
                },
                warnings = metadata.SuppressesArpEntry
                    ? "This MSI sets ARPSYSTEMCOMPONENT=1, which means it suppresses its own Add/Remove Programs entry. "
                      + "The auto-generated detection script will not match anything at install time. "
                      + "You'll need to provide a custom detection rule after publishing, or decline this upload."
                    : (string?)null
            });
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Inspect failed for uploaded MSI");

            // Best-effort cleanup so a malformed upload doesn't linger in blob storage.
            try { await blobClient.DeleteIfExistsAsync(); } catch { /* swallow */ }

            return BadRequest(new { error = ex.Message });
        }
        finally
        {
            try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { /* swallow */ }
        }
    }

    /// <summary>
    /// Step 2 — create a Win32 packaging job for the previously uploaded MSI.
    /// Caller must already have uploaded via /inspect and received the blobUrl + jobId.
    /// </summary>
    [HttpPost("publish")]
    public async Task<IActionResult> Publish([FromBody] PublishUploadedAppRequest request)
    {
        if (!await IsAdminAsync())
        {
            return StatusCode(403, new { error = "Admin access required." });
        }

        if (string.IsNullOrWhiteSpace(request.BlobUrl) || string.IsNullOrWhiteSpace(request.JobId))
        {
            return BadRequest(new { error = "blobUrl and jobId are required (call /inspect first)." });
        }

        if (string.IsNullOrWhiteSpace(request.DisplayName))
        {
            return BadRequest(new { error = "displayName is required." });
        }

        // Anti-tamper: only accept blob URLs that belong to our configured container.
        // Anything else could be used to point the worker at arbitrary remote content.
        if (_blobContainerClient == null || !request.BlobUrl.StartsWith(_blobContainerClient.Uri.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { error = "blobUrl is not in the configured storage container." });
        }

        // Sentinel package id — there is no winget manifest for custom uploads.
        var wingetPackageId = $"custom-upload:{request.DisplayName}";

        var userEmail = GetUserEmail() ?? "Unknown";
        var jobRequest = new CreatePackagingJobRequest
        {
            JobId = request.JobId,
            WingetPackageId = wingetPackageId,
            PackageName = request.DisplayName,
            PackageVersion = request.Version,
            Publisher = request.Publisher,
            Description = request.Description,
            Architecture = "x64", // MSI CPU targeting is baked into the MSI itself; we don't pre-pick
            UsePsadt = true,
            UploadedMsiBlobUrl = request.BlobUrl
        };

        var job = await _win32AppService.CreatePackagingJobAsync(jobRequest, userEmail);
        await _win32AppService.QueuePackagingJobAsync(job);

        _logger.LogInformation(
            "Queued custom MSI upload job {JobId} for '{DisplayName}' by {User}",
            job.JobId, request.DisplayName, userEmail);

        return Ok(new { job.JobId, message = "Upload queued for packaging." });
    }

    /// <summary>
    /// 1 GB upload cap.
    /// </summary>
    private const long MaxUploadBytes = 1024L * 1024 * 1024;
}

/// <summary>
/// Request DTO for the publish step.
/// </summary>
public class PublishUploadedAppRequest
{
    public string JobId { get; set; } = string.Empty;
    public string BlobUrl { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? Description { get; set; }
    /// <summary>Echoed-back product code from inspect step. Optional.</summary>
    public string? ProductCode { get; set; }
}
