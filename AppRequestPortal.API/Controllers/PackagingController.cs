/*
 * Exposes an HTTP API for packaging winget applications as Win32 apps. Portal admins create, list,
 * cancel, retry, delete and clean up jobs. An external packaging agent, identified by an X-Api-Key
 * header, polls jobs, reports status and uploads the finished .intunewin file. Admin actions are
 * gated by IsAdminAsync, which resolves an admin group id from portal settings or configuration
 * and asks the directory service whether the caller belongs to it. Agent actions are marked
 * AllowAnonymous and check IsPackagingAgent instead, while GetPackagingJob accepts either check.
 * Job storage, queueing and the Intune upload all go through IWin32AppService, and every action
 * maps thrown exceptions to a JSON error response.
 */
using System.Security.Claims;
using AppRequestPortal.API.DTOs;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Class-level Authorize requires an authenticated caller for every action. The exceptions are the
/// actions that opt out with AllowAnonymous, and those rely on the API key check instead.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class PackagingController : ControllerBase
{
    /// <summary>
    /// Every job operation in this controller, including queueing and the Intune upload, is
    /// delegated to this service.
    /// </summary>
    private readonly IWin32AppService _win32AppService;
    /// <summary>
    /// Used only while creating a job, to look up AppsAndFeaturesEntries from the winget manifest.
    /// </summary>
    private readonly IWingetService _wingetService;
    /// <summary>
    /// Read on every admin check; its AdminGroupId takes precedence over the configuration value.
    /// </summary>
    private readonly IPortalSettingsService _settingsService;
    /// <summary>
    /// Used only by IsAdminAsync for the group membership lookup.
    /// </summary>
    private readonly IAzureADService _azureADService;
    /// <summary>
    /// Supplies the fallback admin group id (AppSettings:AdminGroupId) and the agent key
    /// (PackagingAgent:ApiKey).
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<PackagingController> _logger;

    public PackagingController(
        IWin32AppService win32AppService,
        IWingetService wingetService,
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        IConfiguration configuration,
        ILogger<PackagingController> logger)
    {
        _win32AppService = win32AppService;
        _wingetService = wingetService;
        _settingsService = settingsService;
        _azureADService = azureADService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Returns the caller's object id. It tries the short "oid" claim first, then the long-form
    /// objectidentifier claim, then nameidentifier. It returns null when none is present, and
    /// IsAdminAsync treats that as not an admin.
    /// </summary>
    private string? GetUserId()
    {
        return User.FindFirstValue("oid") ??
               User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ??
               User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
    }

    /// <summary>
    /// Tries preferred_username, then the emailaddress claim, then upn. CreatePackagingJob records
    /// the result as the job's creator and substitutes "Unknown" when all three are missing.
    /// </summary>
    private string? GetUserEmail()
    {
        return User.FindFirstValue("preferred_username") ??
               User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress") ??
               User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn");
    }

    /// <summary>
    /// Nothing is cached, so every admin-gated request reads the settings and makes a directory
    /// call. An empty string in settings counts as unset. For example, settings AdminGroupId ""
    /// with configuration "abc" checks membership of group "abc".
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;

        if (string.IsNullOrEmpty(adminGroupId))
        {
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }

        // Reached when both the settings value and the configuration value are null or empty.
        if (string.IsNullOrEmpty(adminGroupId))
        {
            // No admin group configured, nobody is an admin
            return false;
        }

        var userId = GetUserId();
        // Unauthenticated callers on AllowAnonymous actions end up here with no id and are
        // refused.
        if (string.IsNullOrEmpty(userId))
        {
            return false;
        }

        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>
    /// Whether the caller sent the packaging agent's API key. With no key configured, no caller is
    /// the agent.
    /// </summary>
    private bool IsPackagingAgent(string? apiKey)
    {
        // The key is read from configuration on each call, so a changed key takes effect without
        // restarting this controller.
        var configuredApiKey = _configuration["PackagingAgent:ApiKey"];
        // An empty header or an unconfigured key returns false before any comparison.
        // FixedTimeEquals returns false for inputs of different lengths. For equal lengths, its
        // running time does not depend on where the bytes differ.
        return !string.IsNullOrEmpty(apiKey) &&
               !string.IsNullOrEmpty(configuredApiKey) &&
               System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                   System.Text.Encoding.UTF8.GetBytes(apiKey),
                   System.Text.Encoding.UTF8.GetBytes(configuredApiKey));
    }

    /// <summary>
    /// Create a new packaging job to package a winget application as Win32
    /// </summary>
    [HttpPost("jobs")]
    public async Task<IActionResult> CreatePackagingJob([FromBody] CreatePackagingJobRequestDto request)
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to create packaging jobs. Admin access is required." });
            }

            // Stored as the job's creator.
            var userEmail = GetUserEmail() ?? "Unknown";

            // Fetch AppsAndFeaturesEntries from winget manifest for accurate detection
            string? appsAndFeaturesJson = null;
            // A failed manifest lookup is not fatal. It is logged and the job is created with null
            // AppsAndFeaturesEntriesJson.
            try
            {
                var appsAndFeatures = await _wingetService.GetAppsAndFeaturesEntriesAsync(
                    request.WingetPackageId, request.PackageVersion);
                // An empty result also leaves the JSON null rather than "[]", so downstream code
                // sees the same value as when the lookup failed.
                if (appsAndFeatures.Count > 0)
                {
                    // The entries are carried on the job as a serialized JSON string rather than
                    // as objects.
                    appsAndFeaturesJson = System.Text.Json.JsonSerializer.Serialize(appsAndFeatures);
                    _logger.LogInformation("Found {Count} AppsAndFeaturesEntries for {PackageId}",
                        appsAndFeatures.Count, request.WingetPackageId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch AppsAndFeaturesEntries for {PackageId}, will use fallback detection",
                    request.WingetPackageId);
            }

            // Copies the request fields one to one into the core request, adding only the
            // serialized entries.
            var createRequest = new CreatePackagingJobRequest
            {
                WingetPackageId = request.WingetPackageId,
                PackageName = request.PackageName,
                PackageVersion = request.PackageVersion,
                Publisher = request.Publisher,
                Description = request.Description,
                IconUrl = request.IconUrl,
                Architecture = request.Architecture,
                Locale = request.Locale,
                AppsAndFeaturesEntriesJson = appsAndFeaturesJson,
                UsePsadt = request.UsePsadt
            };

            // The job is persisted before queueing, so it exists even if the queueing step below
            // does not complete.
            var job = await _win32AppService.CreatePackagingJobAsync(createRequest, userEmail);

            // Queue the job for the packaging agent to process
            try
            {
                // Only InvalidOperationException from queueing is downgraded to a warning. Any
                // other exception reaches the outer catch and yields a 500, although the job has
                // already been stored.
                await _win32AppService.QueuePackagingJobAsync(job);
                _logger.LogInformation("Packaging job {JobId} queued for processing",
                    job.JobId);
            }
            catch (InvalidOperationException ex)
            {
                // Queue not configured - job exists but won't be processed
                _logger.LogWarning(ex, "Could not queue packaging job {JobId} - Azure Storage not configured",
                    job.JobId);
            }

            // The success response is returned even when queueing was skipped with a warning.
            return Ok(new CreatePackagingJobResponseDto
            {
                Success = true,
                JobId = job.JobId,
                Message = $"Packaging job created for '{request.PackageName}'. The packaging agent will process this job and create the Win32 app in Intune."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating packaging job for {PackageId}", request.WingetPackageId);
            // The response uses the same DTO shape as success, with Success false and no JobId.
            return StatusCode(500, new CreatePackagingJobResponseDto
            {
                Success = false,
                Message = "Error creating packaging job. Check application logs for details."
            });
        }
    }

    /// <summary>
    /// Get all packaging jobs
    /// </summary>
    [HttpGet("jobs")]
    public async Task<IActionResult> GetPackagingJobs()
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to view packaging jobs. Admin access is required." });
            }

            // Passes 50 as the count, so the list is capped there.
            var jobs = await _win32AppService.GetRecentPackagingJobsAsync(50);
            // Select is lazy. The projection runs when the Ok result is serialized, and it
            // converts each Status enum to its name string.
            var dtos = jobs.Select(j => new PackagingJobDto
            {
                Id = j.Id,
                JobId = j.JobId,
                WingetPackageId = j.WingetPackageId,
                PackageName = j.PackageName,
                PackageVersion = j.PackageVersion,
                Publisher = j.Publisher,
                Description = j.Description,
                IconBase64 = j.IconBase64,
                Status = j.Status.ToString(),
                StatusMessage = j.StatusMessage,
                IntuneAppId = j.IntuneAppId,
                ErrorMessage = j.ErrorMessage,
                CreatedBy = j.CreatedBy,
                CreatedAt = j.CreatedAt,
                CompletedAt = j.CompletedAt,
                PackageSize = j.PackageSize
            });

            return Ok(dtos);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving packaging jobs");
            return StatusCode(500, new { message = "Error retrieving packaging jobs" });
        }
    }

    /// <summary>
    /// Get a specific packaging job by job ID
    /// </summary>
    [HttpGet("jobs/{jobId}")]
    [AllowAnonymous]  // Allow packaging agent to poll without admin check
    public async Task<IActionResult> GetPackagingJob(string jobId, [FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        try
        {
            // For packaging agent: accept API key authentication (bypasses admin check)
            var isPackagingAgent = IsPackagingAgent(apiKey);

            // For portal users: require admin access
            if (!isPackagingAgent && !await IsAdminAsync())
            {
                return StatusCode(403, new { message = "You do not have permission to view packaging jobs. Admin access is required." });
            }

            var job = await _win32AppService.GetPackagingJobAsync(jobId);
            // A missing job gives 404 for both agent and admin callers.
            if (job == null)
            {
                return NotFound(new { message = $"Packaging job {jobId} not found" });
            }

            // The full DTO, including IconBase64 and PackageSize, unlike the partial DTOs returned
            // by the update, complete and cancel actions.
            var dto = new PackagingJobDto
            {
                Id = job.Id,
                JobId = job.JobId,
                WingetPackageId = job.WingetPackageId,
                PackageName = job.PackageName,
                PackageVersion = job.PackageVersion,
                Publisher = job.Publisher,
                Description = job.Description,
                IconBase64 = job.IconBase64,
                Status = job.Status.ToString(),
                StatusMessage = job.StatusMessage,
                IntuneAppId = job.IntuneAppId,
                ErrorMessage = job.ErrorMessage,
                CreatedBy = job.CreatedBy,
                CreatedAt = job.CreatedAt,
                CompletedAt = job.CompletedAt,
                PackageSize = job.PackageSize
            };

            return Ok(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving packaging job {JobId}", jobId);
            return StatusCode(500, new { message = "Error retrieving packaging job" });
        }
    }

    /// <summary>
    /// Update packaging job status (called by packaging agent)
    /// This endpoint allows the external packaging agent to report progress
    /// </summary>
    [HttpPut("jobs/{jobId}/status")]
    [AllowAnonymous]  // This endpoint uses API key auth instead
    public async Task<IActionResult> UpdatePackagingJobStatus(
        string jobId,
        [FromBody] UpdatePackagingJobStatusRequestDto request,
        [FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        try
        {
            // Validate API key for packaging agent authentication
            if (!IsPackagingAgent(apiKey))
            {
                return Unauthorized(new { message = "Invalid API key" });
            }

            // Parsing ignores case, so "failed" and "FAILED" both match. As with any Enum.TryParse
            // call, a numeric string also parses.
            if (!Enum.TryParse<PackagingJobStatus>(request.Status, true, out var status))
            {
                return BadRequest(new { message = $"Invalid status: {request.Status}" });
            }

            // The service returns the updated job. An InvalidOperationException from it is
            // reported below as 404 with the exception's message.
            var job = await _win32AppService.UpdatePackagingJobStatusAsync(
                jobId, status, request.StatusMessage, request.ErrorMessage);

            // Only the identity, status and timestamp fields are filled; the rest of the DTO keeps
            // default values.
            return Ok(new PackagingJobDto
            {
                Id = job.Id,
                JobId = job.JobId,
                WingetPackageId = job.WingetPackageId,
                PackageName = job.PackageName,
                Status = job.Status.ToString(),
                StatusMessage = job.StatusMessage,
                ErrorMessage = job.ErrorMessage,
                CreatedAt = job.CreatedAt,
                CompletedAt = job.CompletedAt
            });
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException from the update is treated as not-found, whatever its
            // cause.
            return NotFound(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating packaging job status {JobId}", jobId);
            return StatusCode(500, new { message = "Error updating packaging job status" });
        }
    }

    /// <summary>
    /// Complete a packaging job by uploading the .intunewin file and creating the Win32 app in Intune
    /// This endpoint is called by the packaging agent after successfully packaging the application
    /// </summary>
    [HttpPost("jobs/{jobId}/complete")]
    [AllowAnonymous]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = long.MaxValue)]
    public async Task<IActionResult> CompletePackaging(
        string jobId,
        [FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        try
        {
            // Validate API key for packaging agent authentication
            if (!IsPackagingAgent(apiKey))
            {
                return Unauthorized(new { message = "Invalid API key" });
            }

            // Check if there's content in the request body
            if (Request.ContentLength == 0 || Request.Body == null)
            {
                return BadRequest(new { message = "Request body must contain the .intunewin file" });
            }

            // Buffer the entire upload to a temp file to avoid holding the HTTP connection
            // open during the entire Graph API upload pipeline.
            var tempFilePath = Path.GetTempFileName();
            string intuneAppId;

            // The finally block deletes the temp file whether buffering or upload succeeds or
            // throws.
            try
            {
                // Step 1: Buffer request body to temp file
                await using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
                {
                    // The whole upload is written to disk before any Graph call starts, so the
                    // agent's request body has been fully read by then.
                    await Request.Body.CopyToAsync(fileStream);
                }
                // Logs the buffered size read back from the file itself, not the declared
                // Content-Length.
                _logger.LogInformation("Buffered .intunewin to temp file: {Size:N0} bytes",
                    new FileInfo(tempFilePath).Length);

                // Step 2: Read from local temp file for Graph API multipart upload
                await using var localStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
                // Returns the id of the created Intune app, which is used in the response message.
                intuneAppId = await _win32AppService.CreateWin32AppInIntuneAsync(jobId, localStream);
            }
            finally
            {
                // Delete errors are swallowed so they cannot replace the result or the exception
                // from the upload.
                try { System.IO.File.Delete(tempFilePath); } catch { }
            }

            // The job is read again so the response reflects whatever state the upload step
            // stored. A null job yields a null "job" field rather than an error.
            var job = await _win32AppService.GetPackagingJobAsync(jobId);

            return Ok(new
            {
                success = true,
                intuneAppId = intuneAppId,
                message = $"Win32 app created successfully in Intune: {intuneAppId}",
                job = job != null ? new PackagingJobDto
                {
                    Id = job.Id,
                    JobId = job.JobId,
                    WingetPackageId = job.WingetPackageId,
                    PackageName = job.PackageName,
                    Status = job.Status.ToString(),
                    IntuneAppId = job.IntuneAppId,
                    CreatedAt = job.CreatedAt,
                    CompletedAt = job.CompletedAt
                } : null
            });
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from anywhere in this action, including the upload
            // pipeline, becomes a 404. On this path the job is not marked failed.
            return NotFound(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error completing packaging job {JobId}", jobId);
            try
            {
                // Other exceptions mark the job failed with the exception message. A failure of
                // that call is swallowed so the 500 response is still returned.
                await _win32AppService.FailPackagingJobAsync(jobId, ex.Message);
            }
            catch { }
            return StatusCode(500, new { message = "Error creating Win32 app. Check application logs for details." });
        }
    }

    /// <summary>
    /// Cancel a pending packaging job
    /// </summary>
    [HttpPost("jobs/{jobId}/cancel")]
    public async Task<IActionResult> CancelPackagingJob(string jobId)
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                // Only admins reach the cancel call.
                return StatusCode(403, new { message = "You do not have permission to cancel packaging jobs. Admin access is required." });
            }

            // Uses the same cancel-and-cleanup routine as the cancel-and-cleanup action, but with
            // a fixed reason. A false result means the job was not found.
            var cancelled = await _win32AppService.CancelAndCleanupAsync(jobId, "Cancelled by administrator");
            if (!cancelled)
            {
                return NotFound(new { message = $"Packaging job {jobId} not found" });
            }

            // The job is read again after cancelling so the response shows the new status and
            // message.
            var job = await _win32AppService.GetPackagingJobAsync(jobId);

            return Ok(new PackagingJobDto
            {
                Id = job.Id,
                JobId = job.JobId,
                WingetPackageId = job.WingetPackageId,
                PackageName = job.PackageName,
                Status = job.Status.ToString(),
                StatusMessage = job.StatusMessage
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling packaging job {JobId}", jobId);
            return StatusCode(500, new { message = "Error cancelling packaging job" });
        }
    }

    /// <summary>
    /// Retry a failed packaging job
    /// </summary>
    [HttpPost("jobs/{jobId}/retry")]
    public async Task<IActionResult> RetryPackagingJob(string jobId)
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to retry packaging jobs. Admin access is required." });
            }

            // Looked up first, so that a missing job is reported as 404 before any status rule is
            // applied.
            var job = await _win32AppService.GetPackagingJobAsync(jobId);
            if (job == null)
            {
                return NotFound(new { message = $"Packaging job {jobId} not found" });
            }

            // Retrying is limited to Failed jobs. Pending, completed or cancelled jobs get 400.
            if (job.Status != PackagingJobStatus.Failed)
            {
                return BadRequest(new { message = "Only failed jobs can be retried" });
            }

            // Reset the job status BEFORE queueing so a fast agent cannot pick up stale state.
            await _win32AppService.UpdatePackagingJobStatusAsync(jobId, PackagingJobStatus.Pending, "Retrying...", null);

            // If queueing fails with InvalidOperationException, the job stays Pending with
            // "Retrying..." and the response still reports success.
            try
            {
                await _win32AppService.QueuePackagingJobAsync(job);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "Could not queue packaging job {JobId} for retry", jobId);
            }

            // Success here means the status was reset. It does not confirm that a queue message
            // was sent.
            return Ok(new { success = true, message = "Job requeued for processing" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrying packaging job {JobId}", jobId);
            return StatusCode(500, new { message = "Error retrying packaging job" });
        }
    }

    /// <summary>
    /// Cancel a packaging job and clean up its blob folder and any orphaned deployment
    /// </summary>
    [HttpPost("jobs/{jobId}/cancel-and-cleanup")]
    public async Task<IActionResult> CancelAndCleanupPackagingJob(string jobId, [FromBody] CancelAndCleanupRequestDto request)
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to cancel packaging jobs. Admin access is required." });
            }

            // A missing body or a blank or whitespace-only reason falls back to the default text.
            // For example, Reason "  " becomes "Cancelled by administrator".
            var reason = string.IsNullOrWhiteSpace(request?.Reason) ? "Cancelled by administrator" : request.Reason;

            // A false result means the job was not found and is reported as 404.
            var cleanedUp = await _win32AppService.CancelAndCleanupAsync(jobId, reason);
            if (!cleanedUp)
            {
                return NotFound(new { message = $"Packaging job {jobId} not found" });
            }

            return Ok(new { success = true, message = "Job cancelled, blob folder deleted, and any orphaned deployment marked Failed." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during cancel-and-cleanup of packaging job {JobId}", jobId);
            return StatusCode(500, new { message = "Error cancelling and cleaning up packaging job" });
        }
    }

    /// <summary>
    /// Delete a packaging job
    /// </summary>
    [HttpDelete("jobs/{jobId}")]
    public async Task<IActionResult> DeletePackagingJob(string jobId)
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to delete packaging jobs. Admin access is required." });
            }

            // Deletion is delegated entirely to the service; this action adds only the admin check
            // and the not-found mapping.
            var deleted = await _win32AppService.DeletePackagingJobAsync(jobId);
            if (!deleted)
            {
                return NotFound(new { message = $"Packaging job {jobId} not found" });
            }

            return Ok(new { success = true, message = "Job deleted successfully" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting packaging job {JobId}", jobId);
            return StatusCode(500, new { message = "Error deleting packaging job" });
        }
    }

    /// <summary>
    /// Cleanup old packaging jobs
    /// </summary>
    [HttpPost("jobs/cleanup")]
    public async Task<IActionResult> CleanupOldJobs([FromQuery] int keepRecentCount = 100, [FromQuery] int maxAgeInDays = 30)
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to cleanup packaging jobs. Admin access is required." });
            }

            // Both query values are passed through unchanged, with no range check here. Omitting
            // them sends 100 and 30.
            var deletedCount = await _win32AppService.CleanupOldJobsAsync(keepRecentCount, maxAgeInDays);
            return Ok(new { success = true, deletedCount, message = $"Cleaned up {deletedCount} old jobs" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up old packaging jobs");
            return StatusCode(500, new { message = "Error cleaning up old jobs" });
        }
    }

    /// <summary>
    /// Clear all messages from the packaging queue (for debugging/maintenance)
    /// </summary>
    [HttpPost("queue/clear")]
    public async Task<IActionResult> ClearPackagingQueue()
    {
        try
        {
            // Check if user has admin permissions
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "You do not have permission to clear the packaging queue. Admin access is required." });
            }

            // The count returned by the service is echoed in both the clearedCount field and the
            // message.
            var clearedCount = await _win32AppService.ClearPackagingQueueAsync();
            return Ok(new { success = true, clearedCount, message = $"Cleared {clearedCount} messages from packaging queue" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing packaging queue");
            return StatusCode(500, new { message = "Error clearing packaging queue" });
        }
    }

    /// <summary>
    /// Diagnose .intunewin file structure (for debugging upload issues)
    /// </summary>
    [HttpPost("diagnose")]
    [AllowAnonymous]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = long.MaxValue)]
    public async Task<IActionResult> DiagnoseIntunewinFile(
        [FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        try
        {
            // Validate API key
            if (!IsPackagingAgent(apiKey))
            {
                return Unauthorized(new { message = "Invalid API key" });
            }

            // Check if there's content in the request body
            if (Request.ContentLength == 0 || Request.Body == null)
            {
                return BadRequest(new { message = "Request body must contain the .intunewin file" });
            }

            // Limit diagnosis to 100MB for performance
            if (Request.ContentLength > 100L * 1024 * 1024)
            {
                return BadRequest(new { message = $"File too large for diagnosis. Maximum size is {100L} MB. Use the normal upload endpoint for large files." });
            }

            _logger.LogInformation("Diagnosing .intunewin file, content length: {Length}", Request.ContentLength);

            using var memoryStream = new MemoryStream();
            // The whole body is held in memory, unlike the temp-file buffering in
            // CompletePackaging.
            await Request.Body.CopyToAsync(memoryStream);

            // A second check on the bytes actually received covers bodies that arrived without a
            // declared length.
            if (memoryStream.Length > 100L * 1024 * 1024)
            {
                return BadRequest(new { message = $"File too large for diagnosis. Maximum size is {100L} MB." });
            }

            // Rewinds the stream after the copy, because ZipArchive reads from the current
            // position.
            memoryStream.Position = 0;

            _logger.LogInformation("Received {Size} bytes for diagnosis", memoryStream.Length);

            // Result keys are added only as each step succeeds. Later steps test ContainsKey to
            // decide what they can compute.
            var result = new Dictionary<string, object?>
            {
                { "totalStreamSize", memoryStream.Length },
                { "archiveEntries", new List<object>() }
            };

            // Archive or XML failures are returned as a parseError entry in a 200 response.
            // Whatever was collected before the failure is kept.
            try
            {
                // leaveOpen keeps memoryStream alive after the archive is disposed, so the outer
                // using declaration stays responsible for it.
                using var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);

                // List all entries
                var entries = new List<object>();
                foreach (var entry in archive.Entries)
                {
                    entries.Add(new { name = entry.FullName, length = entry.Length, compressedLength = entry.CompressedLength });
                }
                result["archiveEntries"] = entries;

                // Get Detection.xml
                var detectionEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("Detection.xml", StringComparison.OrdinalIgnoreCase));
                if (detectionEntry != null)
                {
                    using var metadataStream = detectionEntry.Open();
                    using var reader = new StreamReader(metadataStream);
                    var detectionXml = await reader.ReadToEndAsync();
                    result["detectionXml"] = detectionXml;

                    // Parse it
                    var doc = System.Xml.Linq.XDocument.Parse(detectionXml);
                    // Uses the root element's namespace so the element lookups below match
                    // namespaced XML. A document without a namespace uses the empty namespace.
                    var ns = doc.Root?.Name.Namespace ?? "";
                    // A missing element defaults to "0". A non-numeric value makes long.Parse
                    // below throw, and the inner catch then records parseError without setting
                    // parsedMetadata.
                    var unencryptedContentSize = doc.Root?.Element(ns + "UnencryptedContentSize")?.Value ?? "0";
                    var fileName = doc.Root?.Element(ns + "FileName")?.Value ?? "";
                    var setupFile = doc.Root?.Element(ns + "SetupFile")?.Value ?? "";

                    result["parsedMetadata"] = new
                    {
                        fileName,
                        setupFile,
                        unencryptedContentSize = long.Parse(unencryptedContentSize),
                        hasEncryptionInfo = doc.Descendants(ns + "EncryptionInfo").Any()
                    };
                }
                else
                {
                    result["error"] = "Detection.xml not found in archive";
                }

                // Find encrypted content
                var encryptedContentEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("IntunePackage.intunewin", StringComparison.OrdinalIgnoreCase));
                if (encryptedContentEntry == null)
                {
                    // Try alternative patterns
                    encryptedContentEntry = archive.Entries.FirstOrDefault(e => e.FullName.Contains("/Contents/", StringComparison.OrdinalIgnoreCase) &&
                                                                                   e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase));
                }
                if (encryptedContentEntry == null)
                {
                    // Try without leading slash
                    encryptedContentEntry = archive.Entries.FirstOrDefault(e => e.FullName.StartsWith("Contents/", StringComparison.OrdinalIgnoreCase) &&
                                                                                   e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase));
                }

                if (encryptedContentEntry != null)
                {
                    // sizeEncryptedToUse prefers the entry's uncompressed Length. It falls back to
                    // CompressedLength when Length is 0; for example, Length 0 and
                    // CompressedLength 5000 give 5000.
                    result["encryptedContent"] = new
                    {
                        name = encryptedContentEntry.FullName,
                        length = encryptedContentEntry.Length,
                        compressedLength = encryptedContentEntry.CompressedLength,
                        sizeEncryptedToUse = encryptedContentEntry.Length > 0 ? encryptedContentEntry.Length : encryptedContentEntry.CompressedLength
                    };
                }
                else
                {
                    result["encryptedContentError"] = "No encrypted content (.intunewin) found";
                }

                // Calculate what Graph API would receive
                if (result.ContainsKey("parsedMetadata") && result.ContainsKey("encryptedContent"))
                {
                    // dynamic gives access to the members of the anonymous objects stored in the
                    // dictionary.
                    dynamic metadata = result["parsedMetadata"];
                    dynamic encryptedContent = result["encryptedContent"];

                    // sizesValid is true only when both sizes are greater than zero. For example,
                    // unencryptedContentSize 0 and sizeEncryptedToUse 5000 give false.
                    result["graphApiPayload"] = new
                    {
                        unencryptedContentSize = metadata?.unencryptedContentSize,
                        sizeEncryptedToUse = encryptedContent?.sizeEncryptedToUse,
                        sizesValid = metadata?.unencryptedContentSize > 0 && encryptedContent?.sizeEncryptedToUse > 0
                    };
                }
            }
            catch (Exception ex)
            {
                // Only the message is returned; the exception itself is not logged on this path.
                result["parseError"] = ex.Message;
            }

            // The returned dictionary holds whatever keys the steps above managed to set.
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error diagnosing .intunewin file");
            return StatusCode(500, new { message = "Error diagnosing file. Check application logs for details." });
        }
    }
}
