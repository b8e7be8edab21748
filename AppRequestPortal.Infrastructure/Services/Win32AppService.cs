using System.Diagnostics;
using System.IO.Compression;
using System.Xml.Linq;
using Azure.Core;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Each instance holds one DbContext, so every method shares one change tracker. A job loaded by
/// JobId in one method is the same tracked object that later SaveChangesAsync calls in another
/// method persist, which is how CreateWin32AppInIntuneAsync can mix helper calls with its own
/// direct field writes.
/// </summary>
public class Win32AppService : IWin32AppService
{
    private readonly AppDbContext _dbContext;
    private readonly GraphServiceClient _graphClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<Win32AppService> _logger;
    private readonly INotificationService _notificationService;
    private readonly ITeamsNotificationService _teamsNotificationService;
    private readonly IPortalSettingsService _settingsService;
    /// <summary>
    /// Every raw HTTP call to Graph or to storage gets its client from this factory, except the
    /// app-creation POST in CreateUpdateAppInIntuneAsync, which builds its own HttpClient.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Used only by the Update-app flow in HandleUpdateJobCompletionAsync, to create ring
    /// assignments and to delete an Update app left behind when a deployment turns terminal.
    /// </summary>
    private readonly IIntuneService _intuneService;
    /// <summary>
    /// Source of the bearer tokens for the raw Graph beta calls, through GetAccessTokenAsync.
    /// _graphClient is used only for the user lookup in notifications and to build a request in
    /// CreateUpdateAppInIntuneAsync.
    /// </summary>
    private readonly TokenCredential _tokenCredential;
    /// <summary>
    /// Built once from Graph:BaseUrl with trailing slashes trimmed, so a configured base that ends
    /// in '/' still yields a single '/beta' segment. When the setting is absent, the public Graph
    /// host is used. Every mobileApps URL in the class is appended to this value.
    /// </summary>
    private readonly string _graphBetaUrl;
    /// <summary>
    /// Null when the storage connection string is missing or queue creation threw. In that case
    /// QueuePackagingJobAsync throws and ClearPackagingQueueAsync returns 0.
    /// </summary>
    private readonly QueueClient? _queueClient;
    /// <summary>
    /// Null when storage is not configured or either storage step failed. Script archiving, the
    /// package upload in CreateWin32AppInIntuneAsync and blob cleanup then do nothing, while
    /// Update-app creation throws inside its own catch and marks the deployment Failed.
    /// </summary>
    private readonly BlobContainerClient? _blobContainerClient;
    /// <summary>
    /// Optional. When it is null, TrackPackagingJobStatusChange returns at once and the dependency
    /// timing in HandleUpdateJobCompletionAsync is skipped.
    /// </summary>
    private readonly TelemetryClient? _telemetryClient;

    /// <summary>
    /// When storage is configured, the constructor creates the queue and the container if needed,
    /// making those network calls synchronously during construction. A failure is logged and leaves
    /// the matching client null instead of failing construction.
    /// </summary>
    public Win32AppService(
        AppDbContext dbContext,
        GraphServiceClient graphClient,
        IConfiguration configuration,
        ILogger<Win32AppService> logger,
        INotificationService notificationService,
        ITeamsNotificationService teamsNotificationService,
        IPortalSettingsService settingsService,
        IHttpClientFactory httpClientFactory,
        IIntuneService intuneService,
        TokenCredential tokenCredential,
        TelemetryClient? telemetryClient = null)
    {
        _dbContext = dbContext;
        _graphClient = graphClient;
        _configuration = configuration;
        _graphBetaUrl = $"{(configuration["Graph:BaseUrl"] ?? "https://graph.microsoft.com").TrimEnd('/')}/beta";
        _logger = logger;
        _notificationService = notificationService;
        _teamsNotificationService = teamsNotificationService;
        _settingsService = settingsService;
        _httpClientFactory = httpClientFactory;
        _intuneService = intuneService;
        _tokenCredential = tokenCredential;
        _telemetryClient = telemetryClient;

        // Initialize Azure Storage clients if configured
        var connectionString = _configuration["AzureStorage:ConnectionString"];
        if (!string.IsNullOrEmpty(connectionString))
        {
            // Queue and container names fall back to fixed defaults when not configured. The
            // container holds one folder per JobId.
            var queueName = _configuration["AzureStorage:QueueName"] ?? "packaging-jobs";
            var containerName = _configuration["AzureStorage:BlobContainer"] ?? "intunewin-packages";

            try
            {
                // Assigned before the container step. If the blob calls below throw, the queue
                // client stays usable while _blobContainerClient remains null.
                _queueClient = new QueueClient(connectionString, queueName);
                _queueClient.CreateIfNotExists();

                var blobServiceClient = new BlobServiceClient(connectionString);
                _blobContainerClient = blobServiceClient.GetBlobContainerClient(containerName);
                _blobContainerClient.CreateIfNotExists();

                _logger.LogInformation("Azure Storage clients initialized for Win32 packaging");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to initialize Azure Storage clients. Win32 packaging will not be available.");
            }
        }
        else
        {
            _logger.LogWarning("Azure Storage connection string not configured. Win32 packaging will not be available.");
        }
    }

    /// <summary>
    /// Builds a Pending job from the request and saves it. It reuses a caller-supplied JobId or
    /// generates a GUID. It does not queue the job; QueuePackagingJobAsync does that separately.
    /// The stored winget install and uninstall lines are built from the package id only, while
    /// CreateWin32LobAppAsync later derives its own commands from the package's setup file.
    /// </summary>
    public async Task<PackagingJob> CreatePackagingJobAsync(CreatePackagingJobRequest request, string createdBy)
    {
        _logger.LogInformation("Creating packaging job for {PackageId} by {User}", request.WingetPackageId, createdBy);

        var job = new PackagingJob
        {
            JobId = string.IsNullOrEmpty(request.JobId) ? Guid.NewGuid().ToString() : request.JobId,
            WingetPackageId = request.WingetPackageId,
            PackageName = request.PackageName,
            PackageVersion = request.PackageVersion,
            Publisher = request.Publisher,
            Description = request.Description,
            Architecture = request.Architecture,
            Locale = request.Locale,
            Status = PackagingJobStatus.Pending,
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            InstallCommand = $"winget install --id {request.WingetPackageId} --silent --accept-package-agreements --accept-source-agreements",
            UninstallCommand = $"winget uninstall --id {request.WingetPackageId} --silent",
            AppsAndFeaturesEntriesJson = request.AppsAndFeaturesEntriesJson,
            UsePsadt = request.UsePsadt,
            UploadedMsiBlobUrl = request.UploadedMsiBlobUrl
        };

        // Fetch icon if URL provided (with SSRF protection)
        if (!string.IsNullOrEmpty(request.IconUrl))
        {
            // An icon that cannot be fetched, or whose URL fails IsSafeUrl, just leaves IconBase64
            // null, and job creation continues either way. The Base64 text stored here is what
            // CreateWin32LobAppAsync and BuildUpdateAppBody later inspect to choose the icon's
            // MIME type.
            try
            {
                if (!IsSafeUrl(request.IconUrl))
                {
                    _logger.LogWarning("Blocked potentially unsafe icon URL: {IconUrl}", request.IconUrl);
                }
                else
                {
                    // A factory client with a 30 second timeout limits how long a slow icon host
                    // can delay job creation.
                    using var httpClient = _httpClientFactory.CreateClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(30);
                    var iconBytes = await httpClient.GetByteArrayAsync(request.IconUrl);
                    job.IconBase64 = Convert.ToBase64String(iconBytes);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch icon from {IconUrl}", request.IconUrl);
            }
        }

        // The row is saved only after the icon attempt, so the first persisted state already
        // contains IconBase64 when the fetch succeeded.
        _dbContext.PackagingJobs.Add(job);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Created packaging job {JobId} for {PackageName}", job.JobId, job.PackageName);

        return job;
    }

    /// <summary>
    /// Looks up a job by the string JobId that is shared with queue messages, blob folders and
    /// deployments, and returns null when there is none. The update methods below call this and
    /// throw on null instead.
    /// </summary>
    public async Task<PackagingJob?> GetPackagingJobAsync(string jobId)
    {
        return await _dbContext.PackagingJobs
            .FirstOrDefaultAsync(j => j.JobId == jobId);
    }

    /// <summary>
    /// Looks up a job by integer primary key. FindAsync returns an entity this context already
    /// tracks without running a query.
    /// </summary>
    public async Task<PackagingJob?> GetPackagingJobByIdAsync(int id)
    {
        return await _dbContext.PackagingJobs.FindAsync(id);
    }

    /// <summary>
    /// Loads every job, newest first, with no limit.
    /// </summary>
    public async Task<IEnumerable<PackagingJob>> GetPackagingJobsAsync()
    {
        return await _dbContext.PackagingJobs
            .OrderByDescending(j => j.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Returns the newest jobs first. A count of 0 gives an empty list.
    /// </summary>
    public async Task<IEnumerable<PackagingJob>> GetRecentPackagingJobsAsync(int count = 20)
    {
        return await _dbContext.PackagingJobs
            .OrderByDescending(j => j.CreatedAt)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Central status transition. It throws InvalidOperationException for an unknown JobId and
    /// always overwrites Status. StatusMessage and ErrorMessage are replaced only when a non-empty
    /// value is passed, so earlier text survives a call without one. Completed and Failed stamp
    /// CompletedAt, again on each such call, and the telemetry step uses that value for elapsed
    /// time.
    /// </summary>
    public async Task<PackagingJob> UpdatePackagingJobStatusAsync(
        string jobId,
        PackagingJobStatus status,
        string? message = null,
        string? errorMessage = null)
    {
        var job = await GetPackagingJobAsync(jobId)
            ?? throw new InvalidOperationException($"Packaging job {jobId} not found");

        // Captured before the overwrite so the telemetry event can report both the old and the new
        // status.
        var previousStatus = job.Status;
        job.Status = status;

        if (!string.IsNullOrEmpty(message))
        {
            job.StatusMessage = message;
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
            job.ErrorMessage = errorMessage;
        }

        if (status == PackagingJobStatus.Completed || status == PackagingJobStatus.Failed)
        {
            job.CompletedAt = DateTime.UtcNow;
        }

        // Saved before telemetry runs, so the event describes a state that is already persisted.
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Updated job {JobId} status to {Status}", jobId, status);

        // Emit ApplicationInsights telemetry for status transitions
        TrackPackagingJobStatusChange(job, previousStatus, status, errorMessage);

        return job;
    }

    /// <summary>
    /// Emits one PackagingJob.StatusChanged event per call, carrying string properties only;
    /// numeric values are added to the same property bag as invariant integer strings. Transitions
    /// to Completed or Failed also feed a duration metric for that outcome.
    /// </summary>
    private void TrackPackagingJobStatusChange(PackagingJob job, PackagingJobStatus previousStatus, PackagingJobStatus newStatus, string? errorMessage)
    {
        if (_telemetryClient == null)
        {
            return;
        }

        // Elapsed time across the job lifetime (CreatedAt to CompletedAt, or to now while
        // the job is still in flight and CompletedAt is null)
        var elapsedMs = job.CompletedAt.HasValue
            ? (job.CompletedAt.Value - job.CreatedAt).TotalMilliseconds
            : (DateTime.UtcNow - job.CreatedAt).TotalMilliseconds;

        // Example: a job created at 10:00:00 and completed at 10:05:00 gives ElapsedMs 300000. A
        // job still in flight measures up to the current time instead. Null job fields become
        // empty strings, so every key appears in each event.
        var eventData = new Dictionary<string, string>
        {
            ["JobId"] = job.JobId,
            ["WingetPackageId"] = job.WingetPackageId ?? "",
            ["PackageName"] = job.PackageName ?? "",
            ["PackageVersion"] = job.PackageVersion ?? "",
            ["Publisher"] = job.Publisher ?? "",
            ["Architecture"] = job.Architecture ?? "",
            ["PreviousStatus"] = previousStatus.ToString(),
            ["NewStatus"] = newStatus.ToString(),
            ["ParentAppId"] = job.ParentAppId ?? ""
        };

        // Example: a 1500-character error keeps only its first 1024 characters; shorter text
        // passes unchanged. A null or empty error adds no ErrorMessage key.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            // Truncate to App Insights property size limits (~8KB per property, commonly 1024 effective)
            eventData["ErrorMessage"] = errorMessage.Length > 1024 ? errorMessage[..1024] : errorMessage;
        }

        var eventMetrics = new Dictionary<string, double>
        {
            ["ElapsedMs"] = elapsedMs
        };

        // PackageSize is set in this class only by CompletePackagingAsync, so events from before
        // that point have no PackageSizeBytes entry.
        if (job.PackageSize.HasValue)
        {
            eventMetrics["PackageSizeBytes"] = job.PackageSize.Value;
        }

        var telemetryEvent = new EventTelemetry("PackagingJob.StatusChanged");
        foreach (var kv in eventData)
        {
            telemetryEvent.Properties[kv.Key] = kv.Value;
        }
        // Metrics are written as properties, not as event metrics. F0 rounds to a whole number, so
        // 1234.6 ms is stored as "1235".
        foreach (var kv in eventMetrics)
        {
            telemetryEvent.Properties[kv.Key] = kv.Value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        }
        _telemetryClient.TrackEvent(telemetryEvent);

        // Also record a Metric for dashboards / alerts on failure rate and duration
        if (newStatus == PackagingJobStatus.Completed)
        {
            // GetMetric aggregates values locally before sending, which gives duration
            // distributions split by outcome. Other statuses produce no metric.
            _telemetryClient.GetMetric("PackagingJob.Completed.DurationMs").TrackValue(elapsedMs);
        }
        else if (newStatus == PackagingJobStatus.Failed)
        {
            _telemetryClient.GetMetric("PackagingJob.Failed.DurationMs").TrackValue(elapsedMs);
        }
    }

    /// <summary>
    /// Records the package blob URL and size and moves the job to Uploading by setting fields
    /// directly instead of calling UpdatePackagingJobStatusAsync, so no telemetry event is produced
    /// here. The IntunewinBlobUrl set here is the value HandleUpdateJobCompletionAsync checks
    /// before it builds an Update app.
    /// </summary>
    public async Task<PackagingJob> CompletePackagingAsync(string jobId, string blobUrl, long packageSize)
    {
        var job = await GetPackagingJobAsync(jobId)
            ?? throw new InvalidOperationException($"Packaging job {jobId} not found");

        job.IntunewinBlobUrl = blobUrl;
        job.PackageSize = packageSize;
        job.Status = PackagingJobStatus.Uploading;
        job.StatusMessage = "Package ready, uploading to Intune...";

        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Packaging complete for job {JobId}, package size: {Size} bytes", jobId, packageSize);

        return job;
    }

    /// <summary>
    /// Shorthand for a Failed transition that stores the text in ErrorMessage; StatusMessage keeps
    /// its previous value.
    /// </summary>
    public async Task<PackagingJob> FailPackagingJobAsync(string jobId, string errorMessage)
    {
        return await UpdatePackagingJobStatusAsync(jobId, PackagingJobStatus.Failed, errorMessage: errorMessage);
    }

    /// <summary>
    /// Archive a generated PowerShell script to Azure Blob Storage for post-hoc audit.
    /// Path: {jobId}/{scriptName} — e.g. abc123/detection.ps1
    /// Non-fatal on failure — if archival fails, the script is still embedded inline in the Intune app.
    /// </summary>
    private async Task ArchiveScriptToBlobAsync(string jobId, string scriptName, string scriptContent)
    {
        if (_blobContainerClient == null)
        {
            _logger.LogDebug("Skipping script archive for job {JobId} — Azure Storage not configured", jobId);
            return;
        }

        try
        {
            // Scripts share the job's folder with the package blob, so DeleteJobBlobsAsync removes
            // them along with it. overwrite: true lets a rerun for the same job replace the
            // earlier copy instead of failing because the blob exists.
            var blobPath = $"{jobId}/{scriptName}";
            var blobClient = _blobContainerClient.GetBlobClient(blobPath);

            await using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(scriptContent));
            await blobClient.UploadAsync(stream, overwrite: true);

            _logger.LogInformation("Archived {ScriptName} to blob: {BlobUri}", scriptName, blobClient.Uri);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to archive {ScriptName} to blob for job {JobId} — continuing", scriptName, jobId);
        }
    }

    /// <summary>
    /// Sends only the fields copied into PackagingJobQueueMessage below, so a field the queue
    /// reader needs has to be added to that type and here. It throws when no queue client exists,
    /// while the cleanup paths return quietly in that case.
    /// </summary>
    public async Task QueuePackagingJobAsync(PackagingJob job)
    {
        if (_queueClient == null)
        {
            throw new InvalidOperationException("Azure Queue Storage is not configured. Cannot queue packaging jobs.");
        }

        var message = new PackagingJobQueueMessage
        {
            JobId = job.JobId,
            WingetPackageId = job.WingetPackageId,
            PackageName = job.PackageName,
            PackageVersion = job.PackageVersion,
            Publisher = job.Publisher,
            Description = job.Description,
            Architecture = job.Architecture,
            UploadedMsiBlobUrl = job.UploadedMsiBlobUrl
        };

        var messageJson = System.Text.Json.JsonSerializer.Serialize(message);
        // The message body is the Base64 of the UTF-8 JSON, so whatever reads the queue has to
        // decode it before deserializing.
        var messageBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(messageJson));

        await _queueClient.SendMessageAsync(messageBase64);

        _logger.LogInformation("Queued packaging job {JobId} for processing", job.JobId);
    }

    /// <summary>
    /// Removes only the database row; unlike CleanupOldJobsAsync and CancelAndCleanupAsync, it does
    /// not call DeleteJobBlobsAsync. Returns false when no job has the given JobId.
    /// </summary>
    public async Task<bool> DeletePackagingJobAsync(string jobId)
    {
        var job = await _dbContext.PackagingJobs
            .FirstOrDefaultAsync(j => j.JobId == jobId);

        if (job == null)
        {
            return false;
        }

        _dbContext.PackagingJobs.Remove(job);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Deleted packaging job {JobId}", jobId);
        return true;
    }

    /// <summary>
    /// A job is deleted only when all three hold: it is outside the newest keepRecentCount jobs, it
    /// is older than maxAgeInDays, and it is Completed or Failed. Example with the defaults: a
    /// Completed job 45 days old that is still among the 100 newest is kept, and a Pending job 60
    /// days old is kept whatever its rank. Returns the number removed, 0 when none qualify.
    /// </summary>
    public async Task<int> CleanupOldJobsAsync(int keepRecentCount = 100, int maxAgeInDays = 30)
    {
        var cutoffDate = DateTime.UtcNow.AddDays(-maxAgeInDays);

        // Get IDs of jobs to keep (recent count)
        var recentJobIds = await _dbContext.PackagingJobs
            .OrderByDescending(j => j.CreatedAt)
            .Take(keepRecentCount)
            .Select(j => j.Id)
            .ToListAsync();

        // Get old jobs to delete (older than cutoff and not in recent set)
        var oldJobs = await _dbContext.PackagingJobs
            .Where(j => !recentJobIds.Contains(j.Id)
                && j.CreatedAt < cutoffDate
                && (j.Status == PackagingJobStatus.Completed || j.Status == PackagingJobStatus.Failed))
            .ToListAsync();

        // Blob folders are deleted job by job before the rows go. DeleteJobBlobsAsync logs its own
        // failures, so a storage error does not stop the database delete.
        if (oldJobs.Any())
        {
            // Cleanup each job's blob folder before the DB delete so no blobs are left orphaned
            foreach (var job in oldJobs)
            {
                await DeleteJobBlobsAsync(job.JobId);
            }

            // All qualifying rows are removed in a single SaveChangesAsync call.
            _dbContext.PackagingJobs.RemoveRange(oldJobs);
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Cleaned up {Count} old packaging jobs (DB rows + blob folders)", oldJobs.Count);
        }

        return oldJobs.Count;
    }

    /// <summary>
    /// Cleanup of a single packaging job: marks it Failed, marks the linked deployment record Failed,
    /// and deletes the job's blobs. Idempotent — safe to call multiple times.
    /// </summary>
    public async Task<bool> CancelAndCleanupAsync(string jobId, string reason)
    {
        // Returns false only for an unknown JobId. Every other path returns true, even when blob
        // deletion only logged failures.
        var job = await _dbContext.PackagingJobs.FirstOrDefaultAsync(j => j.JobId == jobId);
        if (job == null)
        {
            return false;
        }

        // 1. Mark job Failed (preserves audit trail — never hard-delete the row)
        if (job.Status != PackagingJobStatus.Failed && job.Status != PackagingJobStatus.Completed)
        {
            // Goes through UpdatePackagingJobStatusAsync so the transition gets CompletedAt and
            // telemetry. A job already Completed or Failed is left untouched, so a repeated call
            // does not rewrite its status.
            await UpdatePackagingJobStatusAsync(jobId, PackagingJobStatus.Failed,
                "Cancelled and cleaned up: " + reason,
                errorMessage: reason);
        }

        // 2. Find linked deployment and mark it Failed
        var deployment = await _dbContext.Set<UpdateDeployment>()
            .FirstOrDefaultAsync(d => d.PackagingJobId == jobId);

        // A Completed deployment is left alone. Any other status, including one already Failed or
        // Cancelled, is set to Failed with a new message and CompletedAt, so repeating the call
        // rewrites those two fields.
        if (deployment != null && deployment.Status != UpdateDeploymentStatus.Completed)
        {
            deployment.Status = UpdateDeploymentStatus.Failed;
            deployment.ErrorMessage = "Packaging job cancelled and cleaned up: " + reason;
            deployment.CompletedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync();
            _logger.LogInformation("Marked deployment {DeploymentId} Failed during cleanup of job {JobId}",
                deployment.Id, jobId);
        }

        // 3. Delete the job's Azure Blob folder ({jobId}/)
        await DeleteJobBlobsAsync(jobId);

        _logger.LogInformation("Cancel and cleanup complete for job {JobId}: {Reason}", jobId, reason);
        return true;
    }

    /// <summary>
    /// Delete all Azure Blob Storage blobs stored under the job's folder ({jobId}/).
    /// Idempotent — no-op if container not configured or prefix empty.
    /// </summary>
    private async Task DeleteJobBlobsAsync(string jobId)
    {
        if (_blobContainerClient == null) return;

        // The trailing slash limits the listing to this job's folder: a job named abc does not
        // pick up the blobs of a job named abc1.
        var prefix = $"{jobId}/";

        try
        {
            // The SDK fetches listing pages as the loop advances. An error while listing ends the
            // loop and is logged once below, leaving any remaining blobs in place.
            await foreach (var blob in _blobContainerClient.GetBlobsAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.None, prefix, default))
            {
                // Each delete has its own catch, so one failing blob does not stop the rest.
                // DeleteIfExists does nothing for a blob that is already gone.
                try
                {
                    await _blobContainerClient.GetBlobClient(blob.Name).DeleteIfExistsAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete blob {BlobName} during cleanup", blob.Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate blobs under prefix {Prefix} during cleanup", prefix);
        }
    }

    /// <summary>
    /// Drains the queue by receiving and deleting batches until a receive returns nothing, and
    /// returns the number deleted. Messages that another receiver currently holds invisible are not
    /// returned by a receive, so they are neither deleted nor counted.
    /// </summary>
    public async Task<int> ClearPackagingQueueAsync()
    {
        if (_queueClient == null)
        {
            _logger.LogWarning("Queue client not configured, cannot clear queue");
            return 0;
        }

        int clearedCount = 0;

        // Receive messages in batches and delete them until the queue is empty
        while (true)
        {
            // 32 is the largest batch one receive accepts. Received messages stay invisible to
            // other readers until deleted, so the loop does not see the same message twice while
            // it runs.
            var response = await _queueClient.ReceiveMessagesAsync(maxMessages: 32);
            if (response.Value == null || response.Value.Length == 0)
            {
                break;
            }

            foreach (var message in response.Value)
            {
                // The delete needs the pop receipt from this receive, which ties it to the copy of
                // the message this loop holds.
                await _queueClient.DeleteMessageAsync(message.MessageId, message.PopReceipt);
                clearedCount++;
            }
        }

        _logger.LogInformation("Cleared {Count} messages from packaging queue", clearedCount);
        return clearedCount;
    }

    /// <summary>
    /// Runs the full publish sequence for a job and returns the new Intune app id. Each step needs
    /// ids or states produced by the one before it, so the order cannot change. Any exception
    /// deletes an app that was already created, marks the job Failed and is rethrown to the caller.
    /// </summary>
    public async Task<string?> CreateWin32AppInIntuneAsync(string jobId, Stream intunewinStream)
    {
        var job = await GetPackagingJobAsync(jobId)
            ?? throw new InvalidOperationException($"Packaging job {jobId} not found");

        _logger.LogInformation("Creating Win32 app in Intune for job {JobId}: {PackageName}", jobId, job.PackageName);

        string? appId = null;

        try
        {
            // Update status
            await UpdatePackagingJobStatusAsync(jobId, PackagingJobStatus.Uploading, "Creating Win32 app in Intune...");

            // Step 1: Create initial Win32LobApp with metadata
            // Verify stream is seekable (required for streaming mode)
            if (!intunewinStream.CanSeek)
            {
                throw new InvalidOperationException("The .intunewin stream must be seekable. Use File.OpenRead() to provide the stream.");
            }

            // Length is read here without risk of NotSupportedException only because the stream
            // passed the CanSeek check above.
            _logger.LogInformation("Processing .intunewin file: {Size} bytes (streaming mode)", intunewinStream.Length);

            // The package is kept under the job's blob folder, where an update job's deployment
            // reads it to create its Update app, and where cancel-and-cleanup deletes it.
            if (_blobContainerClient != null)
            {
                // The blob name repeats the JobId inside its own folder, e.g.
                // abc123/abc123.intunewin, next to the archived scripts. The upload reads the
                // stream to its end, which is why ParseIntunewinMetadataAsync resets Position to 0
                // before opening the archive.
                var packageBlob = _blobContainerClient.GetBlobClient($"{jobId}/{jobId}.intunewin");
                await packageBlob.UploadAsync(intunewinStream, overwrite: true);
                // Sets IntunewinBlobUrl and PackageSize on the same tracked job object. Without
                // storage neither is set, and HandleUpdateJobCompletionAsync then skips the Update
                // app unless the URL was set earlier.
                await CompletePackagingAsync(jobId, packageBlob.Uri.ToString(), intunewinStream.Length);
            }

            // Parse .intunewin structure for metadata only (streams inner content later)
            var (metadata, innerContentSize) = await ParseIntunewinMetadataAsync(intunewinStream);
            _logger.LogInformation("Inner encrypted content size: {InnerSize} bytes (UnencryptedSize: {UnencryptedSize}, outer ZIP: {OuterSize} bytes)",
                innerContentSize, metadata.UnencryptedSize, intunewinStream.Length);

            // The app is created before any content exists. From here on appId is set, so the
            // catch below deletes the app if a later step throws.
            appId = await CreateWin32LobAppAsync(job, metadata);

            // Step 2: Create content version
            var contentVersionId = await CreateContentVersionAsync(appId);

            // Step 3: Create content file entry (with inner encrypted content size for Azure Storage request)
            var (fileId, azureStorageUri) = await CreateContentFileAsync(appId, contentVersionId, metadata, innerContentSize);

            // Step 4: Stream inner encrypted content to Azure Storage (no memory copy)
            await StreamInnerContentToAzureStorageAsync(azureStorageUri!, intunewinStream, appId, contentVersionId, fileId);

            // Step 5: Wait for Intune to finalize processing and register blocks before commit
            _logger.LogInformation("Waiting 30 seconds for Azure Storage to finalize before committing...");
            // This pause adds a fixed 30 seconds to every publish, whatever the package size.
            await Task.Delay(30000);

            // Step 6: Commit content file with encryption info
            await CommitContentFileAsync(appId, contentVersionId, fileId, metadata);

            // Step 7: Finalize app by setting committed content version
            await FinalizeAppAsync(appId, contentVersionId);

            // These writes go to the job instance fetched at the start, the same tracked object
            // the earlier status helpers changed, so one SaveChangesAsync persists them all.
            job.IntuneAppId = appId;
            job.Status = PackagingJobStatus.Completed;
            job.StatusMessage = "Win32 app created successfully in Intune";
            job.CompletedAt = DateTime.UtcNow;

            await _dbContext.SaveChangesAsync();

            _logger.LogInformation("Successfully created Win32 app {AppId} in Intune for job {JobId}", appId, jobId);

            // Send app published notifications (email + Teams chat)
            await SendAppPublishedNotificationsAsync(job);
            // Handle version history for update jobs
            if (job.JobType == "Update" && !string.IsNullOrEmpty(job.ParentAppId))
            {
                // Only update jobs with a parent app enter the two-app flow. This call and the
                // notification call above both catch their own exceptions, so a failure in either
                // cannot reach the catch below and delete the app that was just published.
                await HandleUpdateJobCompletionAsync(job, appId);
            }

            return appId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create Win32 app in Intune for job {JobId}", jobId);
            // Cleanup orphaned Intune app if it was created before the failure
            if (!string.IsNullOrEmpty(appId))
            {
                // A best-effort delete that never throws, so the exception rethrown below is still
                // the original one.
                await CleanupOrphanedIntuneAppAsync(appId);
            }
            // Marks the job Failed before rethrowing, so the stored status matches the failure
            // even if the caller ignores the exception.
            await FailPackagingJobAsync(jobId, $"Failed to create Win32 app: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Create the Update Win32 app in Intune with:
    /// 1. Programmatically generated detection script (AppsAndFeaturesEntries or registry name match)
    /// 2. Requirement script so it only applies to devices that already have the app installed
    /// 3. Encrypted .intunewin upload
    /// Returns null on failure.
    /// </summary>
    public async Task<string?> CreateUpdateAppInIntuneAsync(PackagingJob job, Stream intunewinStream)
    {
        // Unlike CreateWin32AppInIntuneAsync, this path never changes the job's status and reports
        // failure by returning null instead of throwing. HandleUpdateJobCompletionAsync treats a
        // null result as a failed deployment.
        _logger.LogInformation("Creating Update Win32 app in Intune for {PackageName} v{Version}",
            job.PackageName, job.PackageVersion);

        string? appId = null;

        try
        {
            // Parse the .intunewin file for encryption metadata
            if (!intunewinStream.CanSeek)
                throw new InvalidOperationException("The .intunewin stream must be seekable.");

            // Parsing runs first, so a damaged package fails before any script is archived or any
            // Graph call is made.
            var (metadata, innerContentSize) = await ParseIntunewinMetadataAsync(intunewinStream);

            // Generate the detection script — uses AppsAndFeaturesEntries for reliable detection
            List<Core.Interfaces.AppsAndFeaturesEntry>? aafEntries = null;
            // Invalid JSON is swallowed here without logging and detection falls back to name
            // matching, the same outcome that CreateWin32LobAppAsync logs as a warning.
            if (!string.IsNullOrEmpty(job.AppsAndFeaturesEntriesJson))
            {
                try
                {
                    aafEntries = System.Text.Json.JsonSerializer.Deserialize<List<Core.Interfaces.AppsAndFeaturesEntry>>(job.AppsAndFeaturesEntriesJson);
                }
                catch (System.Text.Json.JsonException) { }
            }
            // With no entries, or JSON that deserializes to null, an empty list is passed, which
            // selects the registry name-match script.
            var detectionScript = GenerateDetectionScriptFromAppsAndFeatures(
                aafEntries ?? [], job.PackageName!, job.Publisher, job.PackageVersion);
            var detectionScriptBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(detectionScript));

            // Generate the requirement script — checks if app is installed (any version)
            // Returns "Installed" if app exists, produces NO OUTPUT if not found.
            // Intune treats no output as "not applicable", so the Update app never deploys
            // to devices that don't already have the app installed.
            var requirementScript = GenerateRequirementScript(aafEntries, job.PackageName!, job.Publisher);
            // The requirement script prints exactly Installed, which the string/equal rule built
            // in BuildUpdateAppBody compares against, so the two have to change together.
            var requirementScriptBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(requirementScript));

            // Archive detection and requirement scripts to Azure Blob Storage for post-hoc audit
            await ArchiveScriptToBlobAsync(job.JobId, "update-detection.ps1", detectionScript);
            // Archived in the job folder under names that differ from detection.ps1, so the
            // Install app's scripts and this Update app's scripts for the same job sit side by
            // side.
            await ArchiveScriptToBlobAsync(job.JobId, "update-requirement.ps1", requirementScript);

            // Generate install/uninstall commands (reuse logic from CreateWin32LobAppAsync)
            var (installCommand, uninstallCommand) = GenerateInstallCommands(metadata.SetupFile!, job.WingetPackageId!, job.SilentInstallSwitch);

            // Build the Win32 LOB app in Intune
            var win32LobApp = BuildUpdateAppBody(job, metadata.FileName!, metadata.SetupFile!,
                detectionScriptBase64, requirementScriptBase64, installCommand, uninstallCommand);

            // Serialized with default options, so null values, such as a missing Publisher under
            // developer, are written as JSON null instead of being left out.
            var contentJson = System.Text.Json.JsonSerializer.Serialize(win32LobApp);

            // Create app using raw HTTP with Graph beta endpoint
            var httpContent = new StringContent(contentJson, System.Text.Encoding.UTF8, "application/json");

            // This RequestInformation is never sent. Converting it through the Graph client's
            // request adapter serves only to read any Authorization header the adapter attaches,
            // which is then copied onto a request built separately below.
            var requestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
            {
                HttpMethod = Microsoft.Kiota.Abstractions.Method.POST,
                URI = new Uri($"{_graphBetaUrl}/deviceAppManagement/mobileApps")
            };

            var nativeRequest = await _graphClient.RequestAdapter.ConvertToNativeRequestAsync<HttpRequestMessage>(requestInfo);

            // The header is set both as a client default and on the request itself; when both are
            // present, the request's own header is the one sent.
            using var httpClient = new HttpClient();
            if (nativeRequest?.Headers.Authorization != null)
            {
                httpClient.DefaultRequestHeaders.Authorization = nativeRequest.Headers.Authorization;
            }

            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_graphBetaUrl}/deviceAppManagement/mobileApps");
            request.Content = httpContent;
            if (nativeRequest?.Headers.Authorization != null)
            {
                request.Headers.Authorization = nativeRequest.Headers.Authorization;
            }

            // If no Authorization header was obtained, the request goes out without one, and the
            // non-success branch below handles Graph's reply.
            var response = await httpClient.SendAsync(request);

            // A non-success response returns null before any app exists, so there is nothing to
            // clean up.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to create Update app: {Status} {Body}", response.StatusCode, body);
                return null;
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(responseBody);
            // GetProperty throws when the response has no id. That lands in the catch below with
            // appId still null, so no cleanup runs.
            appId = doc.RootElement.GetProperty("id").GetString();

            if (string.IsNullOrEmpty(appId))
            {
                _logger.LogError("Update app created but no ID returned");
                return null;
            }

            // Upload content version to the Update app
            var contentVersionId = await CreateContentVersionAsync(appId);
            // Uses the same content sequence and 30 second pause as the Install app path, with the
            // metadata parsed above. StreamInnerContentToAzureStorageAsync rewinds the stream
            // itself.
            var (fileId, azureStorageUri) = await CreateContentFileAsync(appId, contentVersionId, metadata, innerContentSize);
            await StreamInnerContentToAzureStorageAsync(azureStorageUri!, intunewinStream, appId, contentVersionId, fileId);
            await Task.Delay(30000);
            await CommitContentFileAsync(appId, contentVersionId, fileId, metadata);
            await FinalizeAppAsync(appId, contentVersionId);

            _logger.LogInformation("Successfully created Update app {AppId} in Intune: {DisplayName}",
                appId, job.PackageName + " - Update " + job.PackageVersion);

            return appId;
        }
        catch (Exception ex)
        {
            // A failure after appId was set deletes the partly built Update app. The method still
            // returns null instead of rethrowing.
            _logger.LogError(ex, "Failed to create Update app in Intune for {PackageName}", job.PackageName);
            if (!string.IsNullOrEmpty(appId))
            {
                await CleanupOrphanedIntuneAppAsync(appId);
            }
            return null;
        }
    }

    /// <summary>
    /// Returns true only for an absolute https URL whose host is a name, not an IP literal, and is
    /// neither localhost nor under .local or .internal. Examples: an http URL, a host written as an
    /// IP address, or files.corp.internal all return false. It checks only the text of the URL and
    /// does not resolve the name.
    /// </summary>
    private static bool IsSafeUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        // Only allow HTTPS
        if (uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // Block all IP literals (covers loopback, link-local, and private ranges)
        if (System.Net.IPAddress.TryParse(uri.Host, out var ip))
        {
            return false;
        }

        // Block known internal hostnames
        var host = uri.Host.ToLowerInvariant();
        if (host == "localhost" || host.EndsWith(".local") || host.EndsWith(".internal"))
            return false;

        return true;
    }

    /// <summary>
    /// Cleanup orphaned Intune Win32 app directly via HTTP against the Graph beta endpoint.
    /// Best-effort — never throws (the caller is already in a failure path and doesn't want to mask the original error).
    /// </summary>
    private async Task CleanupOrphanedIntuneAppAsync(string appId)
    {
        // Gets a fresh token and calls the raw beta endpoint. A non-success status is only logged,
        // so the caller cannot tell whether the app was removed.
        try
        {
            _logger.LogInformation("Cleaning up orphaned Intune app {AppId}...", appId);
            using var httpClient = _httpClientFactory.CreateClient();
            var token = await GetAccessTokenAsync();
            httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await httpClient.DeleteAsync($"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}");
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Successfully deleted orphaned Intune app {AppId}", appId);
            }
            else
            {
                var body = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("Failed to delete orphaned Intune app {AppId}: {StatusCode} - {Body}",
                    appId, response.StatusCode, body);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup orphaned Intune app {AppId} (non-fatal)", appId);
        }
    }

    /// <summary>
    /// Called when a packaging job with a parent app (upgrade/update) completes.
    /// Records version history for the previous app and updates the parent app record,
    /// then creates the Update app and the first ring assignment for a linked deployment.
    /// </summary>
    internal async Task HandleUpdateJobCompletionAsync(PackagingJob job, string newIntuneAppId)
    {
        // Everything runs inside one catch that only logs, so callers never see an exception, and
        // parts already saved stay saved. The parent app and its history are saved before any
        // deployment work starts, so a later failure does not undo the version switch.
        try
        {
            // Get the parent app
            var parentApp = await _dbContext.Apps.FindAsync(job.ParentAppId);
            // A missing parent ends the method without touching history or deployments.
            if (parentApp == null)
            {
                _logger.LogWarning("Update job {JobId} completed but parent app {ParentAppId} not found",
                    job.JobId, job.ParentAppId);
                return;
            }

            // Read before the parent is overwritten below. These values go into the Archived
            // history entry and the log line.
            var previousVersion = parentApp.Version;
            var previousIntuneAppId = parentApp.IntuneAppId;

            // Mark the current app version as Superseded (instead of Deactivated)
            var previousVersionEntry = new AppVersionHistory
            {
                AppId = parentApp.Id,
                Version = previousVersion ?? "unknown",
                IntuneAppId = previousIntuneAppId,
                WingetPackageId = parentApp.SourceWingetPackageId,
                UpdatedByUserName = "System (Auto-Update)",
                Status = VersionStatus.Archived,
                ReleaseNotes = $"Superseded by version {job.PackageVersion}"
            };
            // The outgoing version is recorded as a new row that is Archived from the start, not
            // as a change to an existing row.
            _dbContext.Set<AppVersionHistory>().Add(previousVersionEntry);

            // Deactivate any other previously active versions (from multiple updates)
            var activeHistories = await _dbContext.Set<AppVersionHistory>()
                .Where(v => v.AppId == parentApp.Id && v.Status == VersionStatus.Current)
                .ToListAsync();
            // The query ran against the database before the new Current entry is added below, so
            // only earlier Current rows are archived and the new one stays Current. Example: after
            // updates from 1.0 to 1.1 to 1.2, the 1.1 row that was Current becomes Archived here.
            foreach (var h in activeHistories)
            {
                h.Status = VersionStatus.Archived;
            }

            // Create new version entry for the new app
            var newVersionEntry = new AppVersionHistory
            {
                AppId = parentApp.Id,
                Version = job.PackageVersion ?? "unknown",
                IntuneAppId = newIntuneAppId,
                WingetPackageId = parentApp.SourceWingetPackageId,
                UpdatedByUserName = "System (Auto-Update)",
                Status = VersionStatus.Current,
                ReleaseNotes = $"Updated from {previousVersion}"
            };
            // Once the save below runs, this is the only Current row among those the query found
            // for the app.
            _dbContext.Set<AppVersionHistory>().Add(newVersionEntry);

            // Update the parent app to point to the new Intune app
            parentApp.IntuneAppId = newIntuneAppId;
            parentApp.Version = job.PackageVersion;
            // UpdateAvailable is cleared and LatestAvailableVersion set to the packaged version,
            // so the parent no longer shows this update as pending.
            parentApp.UpdateAvailable = false;
            parentApp.LatestAvailableVersion = job.PackageVersion;
            parentApp.LastSyncDate = DateTime.UtcNow;

            // History and parent changes are saved together in one call, before the deployment is
            // loaded.
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Update job {JobId} completed: app {AppId} updated from {PrevVersion} ({PrevIntuneId}) to {NewVersion} ({NewIntuneId})",
                job.JobId, parentApp.Id, previousVersion, previousIntuneAppId, job.PackageVersion, newIntuneAppId);

            // Find the UpdateDeployment linked to this packaging job (to handle ring-based flow)
            var deployment = await _dbContext.Set<UpdateDeployment>()
                .FirstOrDefaultAsync(d => d.PackagingJobId == job.JobId);

            // The Update app is built from the stored package blob, so the whole two-app branch is
            // skipped for a job without IntunewinBlobUrl, as it is for a job with no linked
            // deployment.
            if (deployment != null && !string.IsNullOrEmpty(job.IntunewinBlobUrl))
            {
                // Defensive re-check: if the deployment was admin-cancelled, halted, or otherwise
                // moved to a terminal status while the packaging job was still finishing, bail
                // here rather than creating an orphan Update Win32 app that would keep the
                // deployment in a state the admin already abandoned.
                if (deployment.Status == UpdateDeploymentStatus.Cancelled
                    || deployment.Status == UpdateDeploymentStatus.Failed
                    || deployment.Status == UpdateDeploymentStatus.RolledBack)
                {
                    _logger.LogInformation(
                        "Skipping Update-app creation for deployment {Id}: terminal status={Status} (admin terminal action — Cancel and Cleanup, Cancel, or Halt rollout)",
                        deployment.Id, deployment.Status);
                    return;
                }

                // === TWO-APP MODEL ===
                // Two-app model: Install app replaces parent, Update app handles updates.
                var hasGroups = await _dbContext.Set<UpdateDeploymentRing>()
                    .Where(r => r.UpdateDeploymentId == deployment.Id)
                    .AnyAsync(r => r.TargetType == "Group");

                // ringMode only labels log messages. How Ring 1 is assigned is decided later from
                // its own TargetType.
                var ringMode = hasGroups ? "ringed" : "ringless";
                _logger.LogInformation(
                    "Update job {JobId} is part of {Mode} deployment {DeploymentId}. Creating Update app.",
                    job.JobId, ringMode, deployment.Id);

                // Step 1: Create the Update app from the .intunewin stored in Azure Blob
                string? updateAppId = null;
                // Failures here are logged and leave updateAppId null. The code below turns that
                // into a Failed deployment, unless the deployment became terminal in the meantime.
                try
                {
                    if (_blobContainerClient == null)
                        throw new InvalidOperationException("Blob container client not initialized — cannot read .intunewin for Update app creation.");

                    // The blob name is recovered from the stored URL. A URL whose path ends in the
                    // container name followed by abc123/abc123.intunewin yields
                    // abc123/abc123.intunewin within the container.
                    var blobName = new BlobUriBuilder(new Uri(job.IntunewinBlobUrl)).BlobName;
                    var blobClient = _blobContainerClient.GetBlobClient(blobName);

                    // CreateUpdateAppInIntuneAsync requires a seekable stream — download the blob into memory first.
                    using var seekableStream = new MemoryStream();
                    // The whole package is held in memory for this step, so memory use here grows
                    // with the package size.
                    await blobClient.DownloadToAsync(seekableStream);
                    // Rewound because DownloadToAsync leaves the position at the end of the
                    // stream.
                    seekableStream.Position = 0;

                    // The stopwatch covers only the Update-app creation, including its 30 second
                    // pause and both polling loops.
                    var createSw = System.Diagnostics.Stopwatch.StartNew();
                    bool createSuccess = false;
                    try
                    {
                        updateAppId = await CreateUpdateAppInIntuneAsync(job, seekableStream);
                        // A null id counts as a failure for telemetry even though no exception was
                        // thrown.
                        createSuccess = !string.IsNullOrEmpty(updateAppId);
                    }
                    finally
                    {
                        createSw.Stop();
                        if (_telemetryClient != null)
                        {
                            // Timestamp is moved back by the elapsed time so the dependency
                            // appears to start when the call began. ResultCode is a fixed label,
                            // not an HTTP status.
                            _telemetryClient.TrackDependency(new DependencyTelemetry
                            {
                                Type = "Microsoft.Graph",
                                Target = "graph.microsoft.com",
                                Name = "Create Update Win32 app",
                                Data = $"deployment={deployment.Id} job={job.JobId}",
                                Timestamp = DateTimeOffset.UtcNow.AddMilliseconds(-createSw.ElapsedMilliseconds),
                                Duration = createSw.Elapsed,
                                ResultCode = createSuccess ? "200" : "failed",
                                Success = createSuccess
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Failed to create Update app for deployment {DeploymentId} (job {JobId})",
                        deployment.Id, job.JobId);
                }

                // Re-check before persisting: if the admin moved this deployment to a terminal
                // status (Cancelled / Failed / Rolled_Back) while we were creating the Update
                // Win32 app, don't flip it back to Active. Instead, clean up the orphan Update
                // app we just created so we don't leave a broken entity in Intune.
                await _dbContext.Entry(deployment).ReloadAsync();
                // ReloadAsync above replaced the tracked deployment's values with the database
                // row, picking up a status an admin set during the long create. The parent-app
                // changes were saved earlier, so nothing pending is lost by the reload.
                if (deployment.Status == UpdateDeploymentStatus.Cancelled
                    || deployment.Status == UpdateDeploymentStatus.Failed
                    || deployment.Status == UpdateDeploymentStatus.RolledBack)
                {
                    // The Update app is deleted through IIntuneService here rather than through
                    // CleanupOrphanedIntuneAppAsync. A failed delete is only logged.
                    if (!string.IsNullOrEmpty(updateAppId))
                    {
                        _logger.LogInformation(
                            "Deployment {Id} reached terminal status={Status} during Update-app create. Deleting orphan Update Win32 app {UpdateAppId} from Intune.",
                            deployment.Id, deployment.Status, updateAppId);
                        try
                        {
                            await _intuneService.DeleteMobileAppAsync(updateAppId!);
                        }
                        catch (Exception deleteEx)
                        {
                            _logger.LogWarning(deleteEx,
                                "Failed to delete orphan Update Win32 app {UpdateAppId} from Intune. Admin may need to remove it manually.",
                                updateAppId);
                        }
                    }
                    return;
                }

                if (!string.IsNullOrEmpty(updateAppId))
                {
                    // Records the Update app id and moves the deployment to InProgress. Both are
                    // saved in the same call as the ring changes below.
                    deployment.UpdateIntuneAppId = updateAppId;
                    deployment.Status = UpdateDeploymentStatus.InProgress;

                    // Step 2: Create Ring 1 assignment on the Update app
                    var rings = await _dbContext.Set<UpdateDeploymentRing>()
                        .Include(r => r.Groups)
                        .Where(r => r.UpdateDeploymentId == deployment.Id)
                        .OrderBy(r => r.RingOrder)
                        .ToListAsync();

                    // Rings are ordered by RingOrder, so the first one has the lowest order, not
                    // necessarily order 1. With no rings, the deployment is saved as InProgress
                    // with no assignments.
                    if (rings.Any())
                    {
                        // Configure Ring 1
                        var ring1 = rings.First();
                        // Ring 1 starts now; its own DelayDays is not applied.
                        ring1.Status = DeploymentRingStatus.Active;
                        ring1.ActualStartDate = DateTime.UtcNow;
                        deployment.CurrentRingOrder = ring1.RingOrder;

                        // AllDevices and AllUsers rings get one assignment with no group id; any
                        // other TargetType assigns each group in the ring separately. A failed
                        // assignment is logged and leaves its assignment id empty, without failing
                        // the deployment.
                        if (ring1.TargetType == "AllDevices" || ring1.TargetType == "AllUsers")
                        {
                            var allResult = await _intuneService.CreateRingAssignmentAsync(
                                updateAppId, ring1, null, ring1.RingName, ring1.ActualStartDate.Value);
                            if (allResult.Success)
                                ring1.IntuneAssignmentId = allResult.AssignmentId;
                            else
                                _logger.LogWarning("Ring 1: failed to create {Target} assignment: {Error}",
                                    ring1.TargetType, allResult.ErrorMessage);
                        }
                        else
                        {
                            foreach (var group in ring1.Groups)
                            {
                                var groupResult = await _intuneService.CreateRingAssignmentAsync(
                                    updateAppId, ring1, group.EntraGroupId, group.EntraGroupName, ring1.ActualStartDate.Value);
                                if (groupResult.Success)
                                    group.IntuneAssignmentId = groupResult.AssignmentId;
                                else
                                    _logger.LogWarning("Ring 1: failed to assign group {GroupName}: {Error}",
                                        group.EntraGroupName, groupResult.ErrorMessage);
                            }
                        }

                        // Set scheduled dates for subsequent rings
                        var currentDate = DateTime.UtcNow;
                        // Delays add up. With DelayDays 3 on ring 2 and 7 on ring 3, ring 2 is
                        // scheduled 3 days from now and ring 3 10 days from now.
                        foreach (var ring in rings.Skip(1))
                        {
                            currentDate = currentDate.AddDays(ring.DelayDays);
                            ring.Status = DeploymentRingStatus.Scheduled;
                            ring.ScheduledStartDate = currentDate;
                        }

                        // Single ring completes immediately
                        if (rings.Count == 1)
                        {
                            // With a single ring there is nothing left to schedule, so the ring
                            // and the deployment are marked Completed in the same save as the
                            // assignment.
                            ring1.Status = DeploymentRingStatus.Completed;
                            ring1.CompletedDate = DateTime.UtcNow;
                            deployment.Status = UpdateDeploymentStatus.Completed;
                            deployment.CompletedAt = DateTime.UtcNow;
                        }
                    }

                    await _dbContext.SaveChangesAsync();

                    _logger.LogInformation(
                        "Two-app model: Install app={InstallAppId}, Update app={UpdateAppId} for {Mode} deployment {DeploymentId}",
                        newIntuneAppId, updateAppId, ringMode, deployment.Id);
                }
                else
                {
                    // A null updateAppId, whether from an exception or a null return, marks the
                    // deployment Failed. The new Install app and the parent update made earlier
                    // stay in place.
                    deployment.Status = UpdateDeploymentStatus.Failed;
                    deployment.ErrorMessage = "Failed to create Update app in Intune";
                    await _dbContext.SaveChangesAsync();

                    _logger.LogError("Deployment {DeploymentId} failed: could not create Update app",
                        deployment.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling update job completion for job {JobId}, parent app {ParentAppId}",
                job.JobId, job.ParentAppId);
        }
    }

    /// <summary>
    /// Send app published notification (email + Teams chat) to the user who requested it.
    /// Called when a Win32 app is created in Intune.
    /// </summary>
    private async Task SendAppPublishedNotificationsAsync(PackagingJob job)
    {
        // Notification failures are logged and never thrown, so they cannot affect the publish
        // that called this method.
        try
        {
            // 1. Find the user who requested this app (CreatedBy is a UPN/email)
            var creatorEmail = job.CreatedBy;

            // 2. Send email notification
            if (!string.IsNullOrEmpty(creatorEmail) && creatorEmail.Contains('@'))
            {
                // Email is sent only when CreatedBy contains '@'.
                await _notificationService.SendAppPublishedNotificationAsync(job, creatorEmail);
            }

            // 3. Send Teams chat notification (requires Azure AD user ID, not UPN)
            // Resolve UPN -> Azure AD user ID via Graph
            try
            {
                // The Teams lookup runs even when the email step was skipped. CreatedBy is used as
                // the user key and only the id is requested. A lookup or send failure falls to the
                // inner catch, so an email that was already sent is unaffected.
                var user = await _graphClient.Users[creatorEmail]
                    .GetAsync(config => config.QueryParameters.Select = ["id"]);

                if (!string.IsNullOrEmpty(user?.Id))
                {
                    await _teamsNotificationService.SendAppPublishedAsync(job, user.Id);
                }
            }
            catch (Exception teamsEx)
            {
                // Non-fatal: user may not have Teams or may not have installed the bot
                _logger.LogWarning(teamsEx, "Could not resolve user {Email} for Teams chat notification", creatorEmail);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send app published notifications for job {JobId}", job.JobId);
        }
    }

    /// <summary>
    /// Parse the .intunewin metadata without loading the full file into memory.
    /// Returns the metadata and the size of the inner encrypted content (IntunePackage.intunewin).
    /// </summary>
    private async Task<(IntunewinMetadata Metadata, long InnerContentSize)> ParseIntunewinMetadataAsync(Stream intunewinStream)
    {
        // Rewinds first because callers pass a stream that an earlier upload may have read to the
        // end. leaveOpen keeps the caller's stream usable after this archive is disposed, since it
        // is read again for the block upload.
        intunewinStream.Position = 0;
        using var archive = new ZipArchive(intunewinStream, ZipArchiveMode.Read, leaveOpen: true);

        _logger.LogInformation("Archive contains {Count} entries: {Entries}",
            archive.Entries.Count, string.Join(", ", archive.Entries.Select(e => $"{e.FullName} ({e.Length} bytes)")));

        // Find Detection.xml
        var metadataEntry = archive.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith("Detection.xml", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Detection.xml not found in .intunewin package");

        // Read the XML content
        using var metadataStream = metadataEntry.Open();
        using var reader = new StreamReader(metadataStream);
        var xml = await reader.ReadToEndAsync();

        // Parse namespaces and elements
        var doc = XDocument.Parse(xml);
        // Every element lookup uses the root's namespace, so elements are found whether or not
        // Detection.xml declares a default namespace.
        var ns = doc.Root?.Name.Namespace ?? XNamespace.None;

        var appInfo = doc.Root;
        // EncryptionInfo may sit anywhere under the root. When it is absent, the key, IV, mac and
        // digest fields below become empty strings, and the profile and digest algorithm get fixed
        // defaults.
        var encryption = doc.Descendants(ns + "EncryptionInfo").FirstOrDefault();

        // Find the inner encrypted content file first (IntunePackage.intunewin), then fall back to any .intunewin
        ZipArchiveEntry? innerEntry = null;

        // Priority 1: Look for IntunePackage.intunewin (the encrypted inner content)
        innerEntry = archive.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith("IntunePackage.intunewin", StringComparison.OrdinalIgnoreCase));

        // Priority 2: Look in Contents folder for any .intunewin file
        if (innerEntry == null)
        {
            // These searches match, in the same order, the ones in
            // StreamInnerContentToAzureStorageAsync. If one set changes without the other, the
            // size sent to Graph could belong to a different entry from the one uploaded.
            innerEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.Contains("/Contents/", StringComparison.OrdinalIgnoreCase) &&
                e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase));
        }

        // Priority 3: Look in standard Contents/ path (Windows paths can differ)
        if (innerEntry == null)
        {
            innerEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.StartsWith("Contents/", StringComparison.OrdinalIgnoreCase) &&
                e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase));
        }

        // Priority 4: Any .intunewin that is NOT in a Metadata path
        if (innerEntry == null)
        {
            innerEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase) &&
                !e.FullName.Contains("Metadata", StringComparison.OrdinalIgnoreCase));
        }

        // Stays 0 when no entry matched. The error logged below does not stop the method, so Graph
        // later receives a zero encrypted size.
        long encryptedSize = 0;

        if (innerEntry != null)
        {
            _logger.LogInformation("Found encrypted content entry: {Name}, Length={Length}, CompressedLength={CompressedLength}",
                innerEntry.FullName, innerEntry.Length, innerEntry.CompressedLength);
            // Length is the entry's uncompressed size, which equals the number of bytes the block
            // upload will read from it.
            encryptedSize = innerEntry.Length;

            // If Length is 0, try CompressedLength as fallback
            if (encryptedSize == 0)
            {
                // CompressedLength differs from the uploaded byte count when the entry is
                // deflated. It is used only because Length reported 0.
                encryptedSize = innerEntry.CompressedLength;
                _logger.LogWarning("Entry.Length was 0, using CompressedLength: {Size}", encryptedSize);
            }

            // If still 0, we need to read the stream to determine size
            if (encryptedSize == 0)
            {
                _logger.LogWarning("Both Length and CompressedLength are 0, counting bytes from stream...");
                // Reads the whole entry through an 80 KB buffer just to count its bytes. A 300 MB
                // payload is therefore read once here and again during upload.
                using var countStream = innerEntry.Open();
                var countBuffer = new byte[81920];
                long totalBytes = 0;
                int countRead;
                while ((countRead = await countStream.ReadAsync(countBuffer)) > 0)
                {
                    totalBytes += countRead;
                }
                encryptedSize = totalBytes;
                _logger.LogInformation("Measured encrypted content size by counting bytes: {Size} bytes", encryptedSize);
            }
        }
        else
        {
            _logger.LogError("No encrypted content entry (.intunewin) found in the package!");
        }

        // long.Parse throws FormatException on a non-numeric value. A missing element parses as 0,
        // which is then logged as critical below.
        var unencryptedSize = long.Parse(appInfo?.Element(ns + "UnencryptedContentSize")?.Value ?? "0");
        // A missing FileName or SetupFile defaults to app.exe, which also sends
        // GenerateInstallCommands down its .exe branch.
        var fileName = appInfo?.Element(ns + "FileName")?.Value ?? "app.exe";

        var metadata = new IntunewinMetadata
        {
            FileName = fileName,
            SetupFile = appInfo?.Element(ns + "SetupFile")?.Value ?? "app.exe",
            EncryptedSize = encryptedSize,
            UnencryptedSize = unencryptedSize,
            EncryptionKey = encryption?.Element(ns + "EncryptionKey")?.Value ?? "",
            MacKey = encryption?.Element(ns + "MacKey")?.Value ?? "",
            InitializationVector = encryption?.Element(ns + "InitializationVector")?.Value ?? "",
            Mac = encryption?.Element(ns + "Mac")?.Value ?? "",
            ProfileIdentifier = encryption?.Element(ns + "ProfileIdentifier")?.Value ?? "ProfileVersion1",
            FileDigest = encryption?.Element(ns + "FileDigest")?.Value ?? "",
            FileDigestAlgorithm = encryption?.Element(ns + "FileDigestAlgorithm")?.Value ?? "SHA256"
        };

        // Key material is logged only as present or absent.
        _logger.LogInformation("Parsed .intunewin metadata: FileName={FileName}, SetupFile={SetupFile}, EncryptedSize={EncryptedSize}, UnencryptedSize={UnencryptedSize}, EncryptionKey={HasEncKey}, MacKey={HasMacKey}, IV={HasIV}, Mac={HasMac}",
            metadata.FileName, metadata.SetupFile, metadata.EncryptedSize, metadata.UnencryptedSize,
            !string.IsNullOrEmpty(metadata.EncryptionKey), !string.IsNullOrEmpty(metadata.MacKey),
            !string.IsNullOrEmpty(metadata.InitializationVector), !string.IsNullOrEmpty(metadata.Mac));

        if (metadata.EncryptedSize == 0)
        {
            _logger.LogError("CRITICAL: Encrypted size is 0 - this will cause the Graph API call to fail!");
        }
        if (metadata.UnencryptedSize == 0)
        {
            _logger.LogError("CRITICAL: Unencrypted size is 0 - this may cause the Graph API call to fail!");
        }

        // encryptedSize is returned both inside the metadata and on its own; callers send the
        // separate value as sizeEncrypted.
        return (metadata, encryptedSize);
    }

    /// <summary>
    /// Creates the Install app through Graph beta with the generated detection script and command
    /// lines, and returns its id. It uploads no content; the content-version steps that follow do
    /// that. Throws InvalidOperationException on a non-success response or a missing id.
    /// </summary>
    private async Task<string> CreateWin32LobAppAsync(PackagingJob job, IntunewinMetadata metadata)
    {
        // Generate detection rules using AppsAndFeaturesEntries from Winget manifest if available
        // This provides the most reliable detection as it uses the exact ProductCode from the installer
        List<Core.Interfaces.AppsAndFeaturesEntry>? aafEntries = null;
        if (!string.IsNullOrEmpty(job.AppsAndFeaturesEntriesJson))
        {
            try
            {
                aafEntries = System.Text.Json.JsonSerializer.Deserialize<List<Core.Interfaces.AppsAndFeaturesEntry>>(job.AppsAndFeaturesEntriesJson);
                _logger.LogInformation("Using {Count} AppsAndFeaturesEntries for detection rules", aafEntries?.Count ?? 0);
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning(ex, "Failed to deserialize AppsAndFeaturesEntriesJson, falling back to registry search");
            }
        }

        // An empty list selects the name-match script. A list whose entries lack a ProductCode but
        // have a DisplayName matches on that name instead of the package name.
        var detectionScript = GenerateDetectionScriptFromAppsAndFeatures(
            aafEntries ?? [], job.PackageName!, job.Publisher, job.PackageVersion);
        // The payload carries the script as Base64 of its UTF-8 bytes.
        var detectionScriptBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(detectionScript));

        _logger.LogInformation("Generated detection script for {PackageName} v{Version} by {Publisher} (using {Method})",
            job.PackageName, job.PackageVersion ?? "any", job.Publisher ?? "any",
            aafEntries?.Count > 0 ? "AppsAndFeaturesEntries" : "registry search fallback");

        // Archive detection script to blob for post-hoc audit
        await ArchiveScriptToBlobAsync(job.JobId, "detection.ps1", detectionScript);

        // Generate install and uninstall commands
        var (installCommand, uninstallCommand) = GenerateInstallCommands(metadata.SetupFile!, job.WingetPackageId!, job.SilentInstallSwitch);
        _logger.LogInformation("Generated install command: {InstallCommand}", installCommand);
        _logger.LogInformation("Generated uninstall command: {UninstallCommand}", uninstallCommand);

        // applicableArchitectures and the minimum Windows build are fixed values, independent of
        // the job's Architecture field. The return-code list matches the one in
        // BuildUpdateAppBody.
        var win32LobApp = new Dictionary<string, object>
        {
            ["@odata.type"] = "#microsoft.graph.win32LobApp",
            ["displayName"] = job.PackageName,
            ["description"] = job.Description ?? "Installed via Winget package " + job.WingetPackageId,
            ["publisher"] = job.Publisher ?? "Unknown",
            ["isFeatured"] = false,
            ["developer"] = job.Publisher,
            ["notes"] = "Created from Winget package: " + job.WingetPackageId,
            ["fileName"] = metadata.FileName,
            ["installCommandLine"] = installCommand,
            ["uninstallCommandLine"] = uninstallCommand,
            ["applicableArchitectures"] = "x64,x86",
            ["minimumSupportedOperatingSystem"] = new Dictionary<string, object>
            {
                ["v10_1903"] = true
            },
            ["detectionRules"] = new[]
            {
                new Dictionary<string, object>
                {
                    ["@odata.type"] = "#microsoft.graph.win32LobAppPowerShellScriptDetection",
                    ["enforceSignatureCheck"] = false,
                    ["runAs32Bit"] = false,
                    ["scriptContent"] = detectionScriptBase64
                }
            },
            ["installExperience"] = new Dictionary<string, object>
            {
                ["runAsAccount"] = "system",
                ["deviceRestartBehavior"] = "basedOnReturnCode"
            },
            ["returnCodes"] = new[]
            {
                new Dictionary<string, object> { ["returnCode"] = 0, ["type"] = "success" },
                new Dictionary<string, object> { ["returnCode"] = 1707, ["type"] = "success" },
                new Dictionary<string, object> { ["returnCode"] = 3010, ["type"] = "softReboot" },
                new Dictionary<string, object> { ["returnCode"] = 1641, ["type"] = "hardReboot" },
                new Dictionary<string, object> { ["returnCode"] = 1618, ["type"] = "retry" },
                new Dictionary<string, object> { ["returnCode"] = 60001, ["type"] = "failed" },
                new Dictionary<string, object> { ["returnCode"] = 60002, ["type"] = "failed" },
                new Dictionary<string, object> { ["returnCode"] = 60003, ["type"] = "failed" },
                new Dictionary<string, object> { ["returnCode"] = 60008, ["type"] = "failed" }
            },
            ["setupFilePath"] = metadata.SetupFile
        };

        // Only the two prefixes below are recognised, and any other icon is left off the payload.
        // BuildUpdateAppBody instead labels every non-JPEG icon as PNG.
        if (!string.IsNullOrEmpty(job.IconBase64))
        {
            // Detect the image type from the base64 header (only PNG and JPEG are accepted)
            string? iconType = null;
            if (job.IconBase64.StartsWith("iVBORw0KGgo"))
            {
                iconType = "image/png";
            }
            else if (job.IconBase64.StartsWith("/9j/"))
            {
                iconType = "image/jpeg";
            }

            if (iconType != null)
            {
                win32LobApp["largeIcon"] = new Dictionary<string, object>
                {
                    ["type"] = iconType,
                    ["value"] = job.IconBase64
                };
            }
            else
            {
                _logger.LogWarning("Icon for {PackageName} is not in PNG or JPEG format, skipping icon", job.PackageName);
            }
        }

        var json = System.Text.Json.JsonSerializer.Serialize(win32LobApp, new System.Text.Json.JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });
        _logger.LogDebug("Creating Win32LobApp with payload: {Json}", json);

        using var httpClient = _httpClientFactory.CreateClient();
        // A fresh token is requested on every call, and GetAccessTokenAsync logs the roles it
        // carries each time.
        var token = await GetAccessTokenAsync();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await httpClient.PostAsync(
            $"{_graphBetaUrl}/deviceAppManagement/mobileApps",
            new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Graph API error creating Win32LobApp: {StatusCode} - {Response}", response.StatusCode, responseContent);
            throw new InvalidOperationException($"Graph API error: {response.StatusCode} - {responseContent}");
        }

        // GetProperty throws KeyNotFoundException when the response has no id; a JSON null id
        // throws InvalidOperationException.
        var appId = System.Text.Json.JsonDocument.Parse(responseContent)
            .RootElement.GetProperty("id").GetString()
            ?? throw new InvalidOperationException("No app ID returned from Graph API");

        _logger.LogInformation("Created Win32LobApp with ID {AppId}", appId);
        return appId;
    }

    /// <summary>
    /// Get a Graph access token from the configured TokenCredential and log the roles it carries
    /// for diagnostics.
    /// </summary>
    private async Task<string> GetAccessTokenAsync()
    {
        // The .default scope asks for the application permissions granted to the credential, and
        // the role check below inspects those.
        var tokenContext = new TokenRequestContext(["https://graph.microsoft.com/.default"]);
        var token = await _tokenCredential.GetTokenAsync(tokenContext, default);
        var accessToken = token.Token;

        // Decode JWT payload (no verification needed — just diagnostics)
        try
        {
            var parts = accessToken.Split('.');
            if (parts.Length >= 2)
            {
                var payload = parts[1];
                // Restores the Base64 padding that the JWT segment drops. A 302-character payload
                // (302 mod 4 = 2) gets "==", a 303-character one gets "=", and a length divisible
                // by 4 needs none.
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }
                var jsonBytes = Convert.FromBase64String(payload);
                var jsonDoc = System.Text.Json.JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(jsonBytes));
                // A token without a roles claim logs a warning. Any decode error is swallowed at
                // debug level, so this diagnostic step never stops the token from being returned.
                if (jsonDoc.RootElement.TryGetProperty("roles", out var rolesEl))
                {
                    var roles = new List<string>();
                    foreach (var r in rolesEl.EnumerateArray())
                    {
                        roles.Add(r.GetString() ?? "");
                    }
                    _logger.LogInformation("Token permissions (roles): {Roles}", string.Join(", ", roles));
                    if (!roles.Contains("DeviceManagementApps.ReadWrite.All"))
                    {
                        _logger.LogError("CRITICAL: Token is MISSING DeviceManagementApps.ReadWrite.All permission! Go to Azure Portal > App registrations > API permissions > Add 'DeviceManagementApps.ReadWrite.All' as APPLICATION permission > Grant admin consent");
                    }
                }
                else
                {
                    _logger.LogWarning("Token has NO roles/permissions! This will cause all Graph API calls to fail. Ensure Application permissions are granted with admin consent.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Could not decode token for diagnostics: {Error}", ex.Message);
        }

        return accessToken;
    }

    /// <summary>
    /// Creates an empty content version on the app and returns its id. That id scopes every file,
    /// commit and finalize call that follows.
    /// </summary>
    private async Task<string> CreateContentVersionAsync(string appId)
    {
        using var httpClient = _httpClientFactory.CreateClient();

        var token = await GetAccessTokenAsync();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await httpClient.PostAsync(
            $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions",
            new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));

        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Graph API error creating content version: {StatusCode} - {Response}", response.StatusCode, responseContent);
            throw new InvalidOperationException($"Graph API error: {response.StatusCode} - {responseContent}");
        }

        var contentVersionId = System.Text.Json.JsonDocument.Parse(responseContent)
            .RootElement.GetProperty("id").GetString()
            ?? throw new InvalidOperationException("No content version ID returned");

        _logger.LogInformation("Created content version {ContentVersionId} for app {AppId}", contentVersionId, appId);
        return contentVersionId;
    }

    /// <summary>
    /// Registers the file entry inside the content version, then waits until Graph supplies a
    /// storage URI for it. Returns both the file id and that URI.
    /// </summary>
    private async Task<(string FileId, string? AzureStorageUri)> CreateContentFileAsync(string appId, string contentVersionId, IntunewinMetadata metadata, long innerContentSize)
    {
        // Build the content filename from the setup file name without its extension
        var setupFileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(metadata.SetupFile!);
        // Example: SetupFile setup.msi, or a path dir/setup.msi, both give setup.intunewin.
        var contentFileName = setupFileNameWithoutExt + ".intunewin";
        _logger.LogInformation("Using content filename: {FileName} (derived from: {SetupFile}, inner content size: {Size})", contentFileName, metadata.SetupFile, innerContentSize);

        // Validate sizes before creating content version
        if (innerContentSize <= 0)
        {
            _logger.LogError("CRITICAL: innerContentSize is {Size} - this will cause Azure Storage URI request to fail!", innerContentSize);
        }
        if (metadata.UnencryptedSize <= 0)
        {
            _logger.LogError("CRITICAL: UnencryptedSize is {Size} - this will cause Azure Storage URI request to fail!", metadata.UnencryptedSize);
        }

        // size is the unencrypted size from Detection.xml, and sizeEncrypted is the inner entry
        // length measured from the ZIP. Both are logged as critical above when not positive, but
        // the request is still sent.
        var contentFile = new Dictionary<string, object>
        {
            ["@odata.type"] = "#microsoft.graph.mobileAppContentFile",
            ["name"] = contentFileName,
            // 'size' = Total size of unencrypted contents
            ["size"] = metadata.UnencryptedSize,
            // 'sizeEncrypted' = Total size of the encrypted contents  
            ["sizeEncrypted"] = innerContentSize,
            ["isDependency"] = false
        };

        var json = System.Text.Json.JsonSerializer.Serialize(contentFile);
        _logger.LogInformation(
            "Creating content file - appId={AppId}, contentVersionId={ContentVersionId}, name={Name}, size(unencrypted)={Size}, sizeEncrypted(innerContent)={SizeEncrypted}, payload={Json}",
            appId, contentVersionId, contentFileName, metadata.UnencryptedSize, innerContentSize, json);

        using var httpClient = _httpClientFactory.CreateClient();
        var token = await GetAccessTokenAsync();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await httpClient.PostAsync(
            $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions/{contentVersionId}/files",
            new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Graph API error creating content file: {StatusCode} - {Response}", response.StatusCode, responseContent);
            throw new InvalidOperationException($"Graph API error: {response.StatusCode} - {responseContent}");
        }

        var doc = System.Text.Json.JsonDocument.Parse(responseContent);
        var fileId = doc.RootElement.GetProperty("id").GetString()
            ?? throw new InvalidOperationException("No file ID returned");

        // The storage URI is not part of this creation response; WaitForAzureStorageUriAsync
        // fetches it by polling.
        _logger.LogInformation("Content file created - fileId={FileId}, full response: {Response}", fileId, responseContent);

        // Wait for Azure Storage URI to be ready
        var azureStorageUri = await WaitForAzureStorageUriAsync(appId, contentVersionId, fileId);

        return (fileId, azureStorageUri);
    }

    /// <summary>
    /// Polls the content file until its uploadState reports success, then returns the storage URI.
    /// It throws on a server-side timeout, after too many failed states, or after maxAttempts
    /// polls. One token is fetched for the whole loop.
    /// </summary>
    private async Task<string> WaitForAzureStorageUriAsync(string appId, string contentVersionId, string fileId)
    {
        const int maxAttempts = 60;
        // Each failed state triggers renewUpload. The first five failures keep polling and the
        // sixth throws.
        const int maxRetries = 5; // Max times to retry after renewUpload
        int attempt = 0;
        int failedCount = 0;

        using var httpClient = _httpClientFactory.CreateClient();
        var token = await GetAccessTokenAsync();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        _logger.LogInformation(
            "Polling for Azure Storage URI: appId={AppId}, contentVersionId={ContentVersionId}, fileId={FileId}",
            appId, contentVersionId, fileId);

        // Wait initially to allow Intune to fully process the content file creation.
        // If we hit azureStorageUriRequestFailed we will call renewUpload and retry (up to 5 retries).
        _logger.LogInformation("Waiting 10 seconds before first poll to allow Intune to provision storage...");
        await Task.Delay(10000);

        // Worst case with no failed states: a 10 s initial wait plus 5×1 + 10×3 + 15×5 + 30×10 =
        // 410 s of backoff across the 60 polls, about 7 minutes before request time.
        while (attempt < maxAttempts)
        {
            var getFileUrl = $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions/{contentVersionId}/files/{fileId}";
            var response = await httpClient.GetAsync(getFileUrl);

            var responseContent = await response.Content.ReadAsStringAsync();

            // An HTTP error while polling uses up an attempt and backs off like a pending state,
            // so a single Graph error does not end the wait.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Graph API error polling file status: {StatusCode} - {Response}", response.StatusCode, responseContent);
                await GetProgressiveDelay(attempt);
                attempt++;
                continue;
            }

            var doc = System.Text.Json.JsonDocument.Parse(responseContent);
            // GetProperty throws when uploadState is missing, which ends the polling with an
            // exception.
            var uploadState = doc.RootElement.GetProperty("uploadState").GetString();

            // Log every few attempts to track progress
            if (attempt == 0 || uploadState == "azureStorageUriRequestFailed" || attempt % 10 == 0)
            {
                _logger.LogInformation(
                    "Content file status (attempt {Attempt}): uploadState={UploadState}, fullResponse={Response}",
                    attempt + 1, uploadState, responseContent);
            }

            if (uploadState == "azureStorageUriRequestSuccess")
            {
                var uri = doc.RootElement.GetProperty("azureStorageUri").GetString()
                    ?? throw new InvalidOperationException("Azure Storage URI is null");
                _logger.LogInformation("Azure Storage URI obtained successfully after {Attempts} attempts", attempt + 1);
                return uri;
            }

            if (uploadState == "azureStorageUriRequestFailed")
            {
                failedCount++;

                _logger.LogWarning(
                    "Azure Storage URI request failed (attempt {FailedCount}/{MaxRetries}), calling renewUpload...",
                    failedCount, maxRetries);

                try
                {
                    var renewUrl = $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions/{contentVersionId}/files/{fileId}/renewUpload";
                    // renewUpload is called on every failed state, including the one that then
                    // gives up. Its outcome is only logged.
                    var renewResponse = await httpClient.PostAsync(renewUrl, null);
                    _logger.LogInformation("renewUpload response: {StatusCode}", renewResponse.StatusCode);
                }
                catch (Exception renewEx)
                {
                    _logger.LogWarning(renewEx, "renewUpload call failed, will continue polling");
                }

                // A retry waits a flat 10 seconds instead of the progressive delay, and still uses
                // up one of the 60 attempts.
                if (failedCount <= maxRetries)
                {
                    await Task.Delay(10000);
                    attempt++;
                    continue; // Keep polling - file state should eventually change
                }

                // All retries exhausted
                var failureMessage = "Azure Storage URI request failed";
                if (doc.RootElement.TryGetProperty("uploadStateError", out var uploadStateError))
                    failureMessage += " - Error: " + uploadStateError.GetString();

                _logger.LogError("Azure Storage URI request failed permanently for app {AppId}. ContentVersion={ContentVersionId}, FileId={FileId}. Full API response: {Response}",
                    appId, contentVersionId, fileId, responseContent);
                throw new InvalidOperationException(failureMessage);
            }

            if (uploadState == "azureStorageUriRequestTimedOut")
            {
                _logger.LogError("Azure Storage URI request timed out on the server side");
                throw new InvalidOperationException("Azure Storage URI request timed out on the server");
            }

            // Any other state = still processing, keep polling
            _logger.LogDebug("Waiting for Azure Storage URI, attempt {Attempt}/{MaxAttempts}, state: {State}",
                attempt + 1, maxAttempts, uploadState);

            // Progressive backoff - wait less in the beginning, more over time
            await GetProgressiveDelay(attempt);
            attempt++;
        }

        throw new TimeoutException($"Timed out waiting for Azure Storage URI after {maxAttempts} attempts");
    }

    /// <summary>
    /// Get progressive delay based on attempt number
    /// </summary>
    private static async Task GetProgressiveDelay(int attempt)
    {
        // Only waits and returns nothing. WaitForAzureStorageUriAsync and WaitForCommitAsync both
        // call it, passing their current attempt index.
        int delayMs = attempt < 5 ? 1000 :    // First 5: 1 second
                      attempt < 15 ? 3000 :   // Next 10: 3 seconds
                      attempt < 30 ? 5000 :   // Next 15: 5 seconds
                      10000;                   // Rest: 10 seconds

        await Task.Delay(delayMs);
    }

    /// <summary>
    /// Generate install and uninstall command lines for an .intunewin app.
    /// Uses silent arguments from Winget manifest when available, falls back to heuristics otherwise.
    /// </summary>
    /// <param name="setupFile">The setup file name (e.g., installer.exe or Invoke-AppDeployToolkit.exe)</param>
    /// <param name="wingetPackageId">The Winget package ID for fallback uninstall</param>
    /// <param name="manifestSilentSwitch">Silent switch from manifest InstallerSwitches (e.g., /S /SILENT)</param>
    private static (string installCommand, string uninstallCommand) GenerateInstallCommands(string setupFile, string wingetPackageId, string? manifestSilentSwitch = null)
    {
        // Compares only the file name, case-insensitively, so a PSADT launcher inside a subfolder
        // still matches.
        var isPsadt = System.IO.Path.GetFileName(setupFile).Equals("Invoke-AppDeployToolkit.exe", StringComparison.OrdinalIgnoreCase);

        // PSADT packages have built-in deployment handling
        // The wrapper handles all MSI/EXE detection and silent flags internally
        if (isPsadt)
        {
            return (
                "Invoke-AppDeployToolkit.exe -DeploymentType Install -DeployMode Silent",
                "Invoke-AppDeployToolkit.exe -DeploymentType Uninstall -DeployMode Silent"
            );
        }

        // Lower-cased, so SETUP.MSI takes the .msi branch.
        var extension = System.IO.Path.GetExtension(setupFile).ToLowerInvariant();
        var installerType = extension.TrimStart('.');

        // Use manifest-provided silent switch, or fall back to per-type defaults
        var silentArgs = manifestSilentSwitch ?? InstallerDefaults.GetDefaultSilentSwitch(installerType);

        // Example: with no manifest switch and no default for the type, setup.msi gives msiexec /i
        // "setup.msi" /qn /norestart, and setup.exe gives "setup.exe" /S /silent. A manifest
        // switch replaces the default for every type, MSI included. Only MSI uninstalls through
        // msiexec; every other type uninstalls through a registry search that uses the winget
        // package id as the name pattern.
        return extension switch
        {
            // MSI files: use msiexec with provided silent args (default: /qn /norestart)
            ".msi" => (
                $"msiexec /i \"{setupFile}\" {silentArgs ?? "/qn /norestart"}",
                $"msiexec /x \"{setupFile}\" {silentArgs ?? "/qn /norestart"}"
            ),

            // EXE files: use provided silent args or fallback
            ".exe" => (
                $"\"{setupFile}\" {silentArgs ?? "/S /silent"}",
                GenerateRegistryUninstallCommand(wingetPackageId)
            ),

            // MSIX/AppX: use PowerShell (no silent arg concept — always silent)
            ".msix" or ".msixbundle" or ".appx" or ".appxbundle" => (
                $"powershell.exe -ExecutionPolicy Bypass -Command \"Add-AppxPackage -Path '{setupFile}'\"",
                GenerateRegistryUninstallCommand(wingetPackageId)
            ),

            // Fallback for unknown types
            _ => (
                $"\"{setupFile}\" {silentArgs ?? "/S /silent"}",
                GenerateRegistryUninstallCommand(wingetPackageId)
            )
        };
    }

    /// <summary>
    /// Generate an uninstall command that uses the registry to find and run the QuietUninstallString
    /// for the app. Checks both 32-bit and 64-bit uninstall registry paths.
    /// Falls back to UninstallString with /S /silent if no QuietUninstallString exists.
    /// </summary>
    private static string GenerateRegistryUninstallCommand(string appNamePattern)
    {
        // Prepare the name for use inside a single-quoted -like pattern within a double-quoted command line argument
        var escapedName = EscapeForQuotedLikePattern(appNamePattern);

        // Generate PowerShell that:
        // 1. Searches both 32-bit and 64-bit registry paths for the app
        // 2. Uses QuietUninstallString if available (best - runs completely silently, no dialogs)
        // 3. Falls back to UninstallString with /S /silent as arguments
        return $"powershell.exe -ExecutionPolicy Bypass -Command \"$regPaths = @('HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*', 'HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*'); $app = Get-ItemProperty $regPaths -ErrorAction SilentlyContinue | Where-Object {{ $_.DisplayName -like '*{escapedName}*' }} | Select-Object -First 1; if ($app.QuietUninstallString) {{ Start-Process cmd -ArgumentList '/c', $app.QuietUninstallString -Wait -NoNewWindow }} elseif ($app.UninstallString) {{ Start-Process cmd -ArgumentList '/c', $app.UninstallString, '/S /silent /quiet' -Wait -NoNewWindow }} else {{ exit 1 }}\"";
    }

    /// <summary>
    /// Prepare text for a PowerShell single-quoted -like pattern that sits inside a double-quoted
    /// command line argument. Double quotes and control characters cannot appear literally there,
    /// so they become the single-character wildcard '?'; every PowerShell single-quote character is doubled.
    /// </summary>
    private static string EscapeForQuotedLikePattern(string value)
    {
        // Example: Kids' "Pro" Tool becomes Kids'' ?Pro? Tool, and a tab also becomes '?'. The '?'
        // matches any one character where the removed one stood, so the pattern keeps its shape.
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (c == '"' || char.IsControl(c))
                sb.Append('?');
            else if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
                sb.Append(c).Append(c);
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Prepare text for a PowerShell single-quoted string: every character PowerShell takes as a
    /// single quote (the ASCII one and the typographic ones) is doubled.
    /// </summary>
    internal static string EscapeForSingleQuotedString(string value)
        => System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0");

    /// <summary>
    /// Generate a registry-based detection script.
    /// Optionally accepts minVersion (major.minor.patch) with build agnostic matching.
    /// </summary>
    private static string GenerateRegistryDetectionScript(string displayName, string? publisher = null, string? minVersion = null)
    {
        // The name is escaped because it lands inside '...' in the script, e.g. Kids' Tools
        // becomes Kids'' Tools in the -like pattern. The script's header comment lines show the
        // raw text.
        var escapedName = EscapeForSingleQuotedString(displayName);
        // A null publisher escapes to an empty string. The publisher condition is added only for a
        // publisher that is not blank, so a blank one adds no filter.
        var escapedPublisher = publisher == null ? "" : EscapeForSingleQuotedString(publisher);

        // Build filter conditions
        var conditions = new List<string>
        {
            $"$_.DisplayName -like '*{escapedName}*'"
        };

        if (!string.IsNullOrWhiteSpace(publisher))
        {
            conditions.Add($"$_.Publisher -like '*{escapedPublisher}*'");
        }

        var versionCheck = "";
        if (!string.IsNullOrWhiteSpace(minVersion))
        {
            // Version string is embedded directly - no parsing at requirement time
            // Build agnostic: 1.2.3 matches 1.2.3, 1.2.3.0, 1.2.3.1234, 1.2.3.5678
            versionCheck = $@"
# Minimum version required (update this value for version bumps)
[version]$minRequired = '{EscapeForSingleQuotedString(minVersion)}'
";
            // $versionMatch is set per registry entry inside the Where-Object block before the
            // filter is evaluated, so it can be joined in as a plain condition.
            conditions.Add("$versionMatch");
        }

        // Example: name Foo, publisher Pub and a version give $_.DisplayName -like '*Foo*' -and
        // $_.Publisher -like '*Pub*' -and $versionMatch.
        var filterClause = string.Join(" -and ", conditions);

        // The template doubles its braces because it is interpolated; the version block inserted
        // into it is a plain verbatim string, so its braces stay single. Normalisation keeps only
        // digits and dots, so DisplayVersion v1.2.3-beta becomes 1.2.3 before the [version]
        // comparison, and a parse failure falls back to comparing strings. The script exits 0 with
        // a line of output when any entry matches and 1 otherwise.
        return $@"
# Detection script for: {displayName}
# Publisher: {publisher ?? "Any"}
# Minimum Version: {minVersion ?? "Any"}
{versionCheck}
function Get-InstSoftware {{
    if ([IntPtr]::Size -eq 4) {{
        $regpath = 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*'
    }}
    else {{
        $regpath = @(
            'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*'
            'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
        )
    }}
    Get-ItemProperty $regpath | . {{ process {{
        if ($_.DisplayName -and $_.UninstallString) {{
            $_
        }}
    }} }} | Select-Object DisplayName, Publisher, DisplayVersion, QuietUninstallString, UninstallString, PSChildName, InstallDate
}}

$Software = Get-InstSoftware | Where-Object {{
    # Try to parse version for comparison, default to true if parsing fails
    $versionMatch = $true
    {(string.IsNullOrWhiteSpace(minVersion) ? "" : @"if ($minRequired) {
        try {
            $installedVersion = [version]($_.DisplayVersion -replace '[^0-9.]', '' -replace '\.+', '.' -replace '^\.|\.?$', '')
            $versionMatch = $installedVersion -ge $minRequired
        } catch {
            # If version can't be parsed, check if DisplayVersion string contains required version
            $versionMatch = $_.DisplayVersion -ge $minRequired.ToString()
        }
    }")}
    ({filterClause})
}}

if ($Software) {{
    Write-Host ""Detected: $($Software.DisplayName) v$($Software.DisplayVersion) by $($Software.Publisher)""
    exit 0
}}
else {{
    Write-Host ""Not Installed""
    exit 1
}}
";
    }

    /// <summary>
    /// Generate a detection script using AppsAndFeaturesEntries from the Winget manifest.
    /// This is the preferred method as it uses the exact ProductCode (MSI GUID) from the installer.
    /// Falls back to registry name matching when no ProductCode is available.
    /// </summary>
    private static string GenerateDetectionScriptFromAppsAndFeatures(
        List<Core.Interfaces.AppsAndFeaturesEntry>? entries,
        string fallbackDisplayName,
        string? fallbackPublisher = null,
        string? minVersion = null)
    {
        // Without AppsAndFeaturesEntries, use registry-based detection with name matching
        if (entries == null || entries.Count == 0)
        {
            // With no entries there is neither a ProductCode nor an entry name, so detection
            // matches the package name and publisher, with the job's version as the minimum.
            return GenerateRegistryDetectionScript(fallbackDisplayName, fallbackPublisher, minVersion);
        }

        // The first entry with a DisplayVersion sets the minimum version, ahead of the job's
        // PackageVersion. With neither, no version check is emitted.
        var primaryVersion = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.DisplayVersion))?.DisplayVersion ?? minVersion;

        // Find the best entry with a ProductCode (most reliable for detection)
        var bestEntry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.ProductCode));
        // The first entry with a ProductCode is used and later entries are ignored. Its
        // DisplayName, or the package name when that is null, appears in the header and drives the
        // name fallback in the script.
        if (bestEntry != null)
        {
            var productCode = EscapeForSingleQuotedString(bestEntry.ProductCode!);
            var displayName = bestEntry.DisplayName ?? fallbackDisplayName;

            // If we have a version requirement, add version check
            var versionCheck = "";
            var versionMatchClause = "";
            var versionLabel = "any";
            if (!string.IsNullOrWhiteSpace(primaryVersion))
            {
                versionLabel = primaryVersion;
                versionCheck = $@"
# Minimum version required
$MinVersion = '{EscapeForSingleQuotedString(primaryVersion)}'
";
                // A plain verbatim string, so its braces are single while the surrounding template
                // doubles them. Its continue moves to the next registry path when the installed
                // version is lower; a version that cannot be parsed is accepted.
                versionMatchClause = @"
        # Version check
        if ($MinVersion) {
            try {
                $installed = [version]($app.DisplayVersion -replace '[^0-9.]', '' -replace '\.+', '.' -replace '^\.|\.?$', '')
                $required = [version]$MinVersion
                if ($installed -lt $required) {
                    Write-Host ""Found $($app.DisplayName) v$($app.DisplayVersion) but required >= $MinVersion""
                    continue
                }
            } catch {
                # If version can't be parsed, accept the install
            }
        }";
            }

            // Looks for the key named after the ProductCode in both uninstall hives. If neither
            // passes, the name search below runs, and that search has no version condition. Exit 0
            // means detected and exit 1 means not installed.
            return $@"
# Detection script for: {displayName}
# Using ProductCode: {productCode}
# Minimum Version: {versionLabel}
# Source: Winget AppsAndFeaturesEntries
{versionCheck}
$ProductCode = '{productCode}'

# Check both 32-bit and 64-bit uninstall registry paths
$regPaths = @(
    ""HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\$ProductCode"",
    ""HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\$ProductCode""
)

foreach ($path in $regPaths) {{
    if (Test-Path $path) {{
        $app = Get-ItemProperty -Path $path -ErrorAction SilentlyContinue
        if ($app.DisplayName) {{
{versionMatchClause}
            Write-Host ""Detected: $($app.DisplayName) v$($app.DisplayVersion)""
            exit 0
        }}
    }}
}}

# Fallback: Check by DisplayName if ProductCode not found
$regpath = @(
    'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*',
    'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
)

$Software = Get-ItemProperty $regpath -ErrorAction SilentlyContinue | Where-Object {{
    $_.DisplayName -like '*{EscapeForSingleQuotedString(displayName)}*'
}}

if ($Software) {{
    Write-Host ""Detected (by name): $($Software.DisplayName) v$($Software.DisplayVersion)""
    exit 0
}}

Write-Host ""Not Installed""
exit 1
";
        }

        // Fallback: Use registry-based detection with name matching
        var fallbackEntry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.DisplayName));
        // Reached only when entries exist but none has a ProductCode. The first entry with a
        // DisplayName supplies the name and publisher, and each falls back to the job's value when
        // null.
        var displayNameForDetection = fallbackEntry?.DisplayName ?? fallbackDisplayName;
        var publisherForDetection = fallbackEntry?.Publisher ?? fallbackPublisher;

        return GenerateRegistryDetectionScript(displayNameForDetection, publisherForDetection, primaryVersion);
    }

    /// <summary>
    /// Builds the Graph body for the Update app; being public and static, it needs no service
    /// state. It differs from the Install app body in its display name, e.g. Foo - Update 1.2.3,
    /// and in its two requirement rules: a registry rule on CurrentBuildNumber with detectionType
    /// exists, and a PowerShell rule whose output must equal Installed, which is what
    /// GenerateRequirementScript prints.
    /// </summary>
    public static Dictionary<string, object> BuildUpdateAppBody(PackagingJob job, string fileName, string setupFile,
        string detectionScriptBase64, string requirementScriptBase64, string installCommand, string uninstallCommand)
    {
        var win32LobApp = new Dictionary<string, object>
        {
            ["@odata.type"] = "#microsoft.graph.win32LobApp",
            ["displayName"] = job.PackageName + " - Update " + job.PackageVersion,
            ["description"] = $"Update deployment for {job.PackageName}. This app only installs on devices that already have {job.PackageName} installed. Devices without {job.PackageName} will see this as Not Applicable.",
            ["publisher"] = job.Publisher ?? "Unknown",
            ["isFeatured"] = false,
            ["developer"] = job.Publisher,
            ["notes"] = "Update app created from Winget package: " + job.WingetPackageId + ". Paired with Install app for two-app deployment model.",
            ["fileName"] = fileName,
            ["installCommandLine"] = installCommand,
            ["uninstallCommandLine"] = uninstallCommand,
            ["applicableArchitectures"] = "x64,x86",
            ["minimumSupportedOperatingSystem"] = new Dictionary<string, object>
            {
                ["v10_1903"] = true
            },
            ["detectionRules"] = new[]
            {
                new Dictionary<string, object>
                {
                    ["@odata.type"] = "#microsoft.graph.win32LobAppPowerShellScriptDetection",
                    ["enforceSignatureCheck"] = false,
                    ["runAs32Bit"] = false,
                    ["scriptContent"] = detectionScriptBase64
                }
            },
            ["requirementRules"] = new object[]
            {
                new Dictionary<string, object>
                {
                    ["@odata.type"] = "#microsoft.graph.win32LobAppRegistryRequirement",
                    ["operator"] = "notConfigured",
                    ["detectionValue"] = "",
                    ["keyPath"] = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
                    ["valueName"] = "CurrentBuildNumber",
                    ["check32BitOn64System"] = false,
                    ["detectionType"] = "exists"
                },
                new Dictionary<string, object>
                {
                    ["@odata.type"] = "#microsoft.graph.win32LobAppPowerShellScriptRequirement",
                    ["displayName"] = job.PackageName + " must be installed",
                    ["enforceSignatureCheck"] = false,
                    ["runAs32Bit"] = false,
                    ["runAsAccount"] = "system",
                    ["scriptContent"] = requirementScriptBase64,
                    ["detectionType"] = "string",
                    ["operator"] = "equal",
                    ["detectionValue"] = "Installed"
                }
            },
            ["installExperience"] = new Dictionary<string, object>
            {
                ["runAsAccount"] = "system",
                ["deviceRestartBehavior"] = "basedOnReturnCode"
            },
            ["returnCodes"] = new[]
            {
                new Dictionary<string, object> { ["returnCode"] = 0, ["type"] = "success" },
                new Dictionary<string, object> { ["returnCode"] = 1707, ["type"] = "success" },
                new Dictionary<string, object> { ["returnCode"] = 3010, ["type"] = "softReboot" },
                new Dictionary<string, object> { ["returnCode"] = 1641, ["type"] = "hardReboot" },
                new Dictionary<string, object> { ["returnCode"] = 1618, ["type"] = "retry" },
                new Dictionary<string, object> { ["returnCode"] = 60001, ["type"] = "failed" },
                new Dictionary<string, object> { ["returnCode"] = 60002, ["type"] = "failed" },
                new Dictionary<string, object> { ["returnCode"] = 60003, ["type"] = "failed" },
                new Dictionary<string, object> { ["returnCode"] = 60008, ["type"] = "failed" }
            },
            ["setupFilePath"] = setupFile
        };

        // The icon is included only when the Base64 decodes to at least 1 byte and under 1048576
        // bytes. Invalid Base64 throws inside the try, and the icon is left out.
        if (!string.IsNullOrEmpty(job.IconBase64))
        {
            try
            {
                var iconBytes = Convert.FromBase64String(job.IconBase64);
                if (iconBytes.Length > 0 && iconBytes.Length < 1048576)
                {
                    win32LobApp["largeIcon"] = new Dictionary<string, object>
                    {
                        // A fetched icon may be a JPEG; its base64 starts with "/9j/"
                        ["type"] = job.IconBase64.StartsWith("/9j/") ? "image/jpeg" : "image/png",
                        ["value"] = job.IconBase64
                    };
                }
            }
            catch { }
        }

        return win32LobApp;
    }

    public static string GenerateRequirementScript(
        List<Core.Interfaces.AppsAndFeaturesEntry>? entries,
        string fallbackDisplayName,
        string? fallbackPublisher = null)
    {
        // The ProductCode and the name can come from different entries: the first entry with a
        // ProductCode and the first with a DisplayName. A null list leaves both null, so the job's
        // name is used.
        var bestEntry = entries?.FirstOrDefault(e => !string.IsNullOrEmpty(e.ProductCode));
        var fallbackEntry = entries?.FirstOrDefault(e => !string.IsNullOrEmpty(e.DisplayName));
        var displayName = fallbackEntry?.DisplayName ?? fallbackDisplayName;
        var escapedName = EscapeForSingleQuotedString(displayName);

        var productCode = bestEntry?.ProductCode;
        var productCodeCheck = "";
        // Without a ProductCode, only the name search is emitted.
        if (!string.IsNullOrEmpty(productCode))
        {
            productCodeCheck = $@"
# Check by ProductCode (MSI GUID) first -- most reliable
$ProductCode = '{EscapeForSingleQuotedString(productCode)}'
$regPaths = @(
    ""HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\$ProductCode"",
    ""HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\$ProductCode""
)
foreach ($path in $regPaths) {{
    if (Test-Path $path) {{
        $app = Get-ItemProperty -Path $path -ErrorAction SilentlyContinue
        if ($app.DisplayName) {{
            Write-Output ""Installed""
            exit 0
        }}
    }}
}}
";
        }

        // Both paths print exactly Installed with Write-Output, so any other text would not equal
        // the detectionValue set in BuildUpdateAppBody. The name search matches any version, so a
        // device with an older release still qualifies.
        return $@"
# Requirement script for Update app: {displayName}
# Purpose: Returns ""Installed"" if the app exists at ANY version.
#          No output = Intune marks as ""Not Applicable"" (skips device).
# This ensures the Update app only deploys to devices that already have
# the app installed, not to devices that have never had it.
{productCodeCheck}
# Check by DisplayName in Add/Remove Programs registry
$regPaths = @(
    'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*',
    'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
)

$found = Get-ItemProperty $regPaths -ErrorAction SilentlyContinue | Where-Object {{
    $_.DisplayName -like '*{escapedName}*'
}}

if ($found) {{
    Write-Output ""Installed""
}}
# If not found, script produces no output -> Intune marks as Not Applicable
";
    }

    /// <summary>
    /// Stream the inner encrypted content from the .intunewin ZIP to Azure Storage in blocks.
    /// This avoids loading the full file into memory - critical for large files (3GB+).
    /// Block size is 6 MB (6291456 bytes).
    /// </summary>
    private async Task StreamInnerContentToAzureStorageAsync(
        string azureStorageUri,
        Stream intunewinStream,
        string appId,
        string contentVersionId,
        string fileId)
    {
        // With 6 MB blocks, a 20 MB payload uploads as blocks of 6, 6, 6 and 2 MB.
        const int blockSize = 6 * 1024 * 1024; // 6 MB blocks

        // Reset stream position to beginning
        intunewinStream.Position = 0;

        // Find and open the inner encrypted content entry
        using var archive = new ZipArchive(intunewinStream, ZipArchiveMode.Read, leaveOpen: true);

        // Find the inner encrypted content file (IntunePackage.intunewin or similar)
        ZipArchiveEntry? innerEntry = archive.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith("IntunePackage.intunewin", StringComparison.OrdinalIgnoreCase));

        if (innerEntry == null)
        {
            innerEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.Contains("/Contents/", StringComparison.OrdinalIgnoreCase) &&
                e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase));
        }

        if (innerEntry == null)
        {
            innerEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.StartsWith("Contents/", StringComparison.OrdinalIgnoreCase) &&
                e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase));
        }

        if (innerEntry == null)
        {
            innerEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.EndsWith(".intunewin", StringComparison.OrdinalIgnoreCase) &&
                !e.FullName.Contains("Metadata", StringComparison.OrdinalIgnoreCase));
        }

        // Unlike ParseIntunewinMetadataAsync, which only logs this case, a missing entry here
        // throws.
        if (innerEntry == null)
        {
            _logger.LogError("Inner encrypted content not found. Archive entries: {Entries}",
                string.Join(", ", archive.Entries.Select(e => e.FullName)));
            throw new InvalidOperationException("Inner encrypted content not found in .intunewin package");
        }

        // Used only for the progress percentage; when it is 0, no progress is logged.
        var totalSize = innerEntry.Length;
        _logger.LogInformation("Streaming inner encrypted content to Azure Storage: {Name}, size: {Size} bytes", innerEntry.FullName, totalSize);

        // Stream the content in blocks directly to Azure Storage
        var buffer = new byte[blockSize];
        var blockIds = new List<string>();
        int blockNumber = 0;
        long totalUploaded = 0;

        // Mutable SAS URI — renewed mid-stream if Azure returns 403/404 on a block
        string currentUri = azureStorageUri;

        // Use HttpClient with long timeout for large file uploads
        using var httpClient = _httpClientFactory.CreateClient();
        // A 30 minute timeout applies per request on this client, so each block PUT and the final
        // commit get that long.
        httpClient.Timeout = TimeSpan.FromMinutes(30);

        using var entryStream = innerEntry.Open();

        // Phase 1: Stream content and upload blocks
        while (true)
        {
            int bytesRead = 0;
            // Fills the buffer completely before uploading, because a decompressing entry stream
            // can return fewer bytes per read. Every block except the last is exactly blockSize.
            while (bytesRead < blockSize)
            {
                var read = await entryStream.ReadAsync(buffer.AsMemory(bytesRead, blockSize - bytesRead));
                if (read == 0) break;
                bytesRead += read;
            }

            if (bytesRead == 0) break; // End of content

            // Example: block 7 gets the Base64 of block000007. The fixed six-digit number keeps
            // every block id the same length, which block blob uploads require within one blob.
            var blockId = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"block{blockNumber:D6}"));
            blockIds.Add(blockId);

            // Upload this block to Azure Storage
            const int maxBlockRetries = 8;
            for (int attempt = 0; attempt < maxBlockRetries; attempt++)
            {
                try
                {
                    // Appends to the SAS query string, so currentUri must already contain '?'.
                    var blockUrl = currentUri + "&comp=block&blockid=" + Uri.EscapeDataString(blockId);
                    // The shared buffer is sent only up to bytesRead, so bytes left over from a
                    // longer earlier block are not included.
                    using var blockContent = new ByteArrayContent(buffer, 0, bytesRead);
                    blockContent.Headers.Add("x-ms-blob-type", "BlockBlob");

                    var response = await httpClient.PutAsync(blockUrl, blockContent);

                    // If SAS URI has expired mid-stream (server-side 403 Forbidden or 404 NotFound),
                    // renew it and retry this block immediately.
                    if (response.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                        response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A 403 or 404 triggers a renewal. On success the block is retried at once
                        // with the new URI, using up one attempt. If renewal returns null,
                        // EnsureSuccessStatusCode throws and the normal backoff applies.
                        _logger.LogWarning("Block upload returned {StatusCode}, attempting SAS URI renewal...", response.StatusCode);
                        var renewed = await RenewAzureStorageUriAsync(appId, contentVersionId, fileId);
                        if (renewed != null)
                        {
                            currentUri = renewed;
                            _logger.LogInformation("SAS URI renewed successfully, retrying block upload");
                            continue; // Retry the block with the new URI
                        }
                    }

                    response.EnsureSuccessStatusCode();
                    break; // Success — exit retry loop
                }
                catch (Exception ex) when (attempt < maxBlockRetries - 1)
                {
                    // Waits a random 7 to 30 seconds. The exception filter does not catch a
                    // failure on the eighth attempt, so that exception leaves the method.
                    var backoffMs = System.Random.Shared.Next(7_000, 30_000);
                    _logger.LogWarning(ex, "Block {BlockNumber} upload failed (attempt {Attempt}/{MaxRetries}), retrying...",
                        blockNumber, attempt + 1, maxBlockRetries);
                    await Task.Delay(backoffMs);
                }
            }

            totalUploaded += bytesRead;
            blockNumber++;

            // Example: 12 MB uploaded out of 20 MB logs 60%, using integer division.
            if (totalSize > 0)
                _logger.LogInformation("Uploaded block {BlockNumber}, {BytesRead} bytes, progress: {Progress}%",
                    blockNumber, bytesRead, 100 * totalUploaded / totalSize);
        }

        // Phase 2: Commit blocks to finalize the blob
        var blockListXml = new System.Text.StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>");
        // Blocks are listed in upload order with Latest, so the committed blob holds the payload
        // in its original sequence.
        foreach (var blockId in blockIds)
        {
            blockListXml.Append($"<Latest>{blockId}</Latest>");
        }
        blockListXml.Append("</BlockList>");

        // Uses currentUri, so a URI renewed during the upload is also the one used for the commit.
        var commitUrl = currentUri + "&comp=blocklist";
        using var commitContent = new StringContent(blockListXml.ToString(), System.Text.Encoding.UTF8, "application/xml");
        var commitResponse = await httpClient.PutAsync(commitUrl, commitContent);
        commitResponse.EnsureSuccessStatusCode();

        _logger.LogInformation("Streaming upload complete, {BlockCount} blocks uploaded, total size: {Size} bytes",
            blockIds.Count, totalUploaded);
    }

    /// <summary>
    /// Renew the Azure Storage SAS URI for a content file when the original has expired.
    /// Calls Graph API's renewUpload endpoint and polls until a new URI is available.
    /// </summary>
    private async Task<string?> RenewAzureStorageUriAsync(string appId, string contentVersionId, string fileId)
    {
        // Returns the new URI or null and never throws. After the renew call it waits 5 seconds
        // and polls up to 20 times, 3 seconds apart, so it takes about a minute at most. Either a
        // renewal-success or a request-success state is accepted.
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            var token = await GetAccessTokenAsync();
            httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // Call renewUpload to transition the file state
            var renewUrl = $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions/{contentVersionId}/files/{fileId}/renewUpload";
            var renewResponse = await httpClient.PostAsync(renewUrl, null);
            _logger.LogInformation("renewUpload for URI renewal: {StatusCode}", renewResponse.StatusCode);

            // Wait briefly then poll for the new URI
            await Task.Delay(5000);

            const int maxAttempts = 20;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                var getFileUrl = $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions/{contentVersionId}/files/{fileId}";
                var response = await httpClient.GetAsync(getFileUrl);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var doc = System.Text.Json.JsonDocument.Parse(responseContent);
                    var uploadState = doc.RootElement.GetProperty("uploadState").GetString();

                    if (uploadState == "azureStorageUriRenewalSuccess" || uploadState == "azureStorageUriRequestSuccess")
                    {
                        var newUri = doc.RootElement.GetProperty("azureStorageUri").GetString();
                        _logger.LogInformation("SAS URI renewal succeeded after {Attempts} polls", attempt + 1);
                        // GetString returns null for a JSON null URI, and the caller treats null
                        // as a failed renewal.
                        return newUri;
                    }
                    if (uploadState == "azureStorageUriRenewalFailed")
                    {
                        _logger.LogError("SAS URI renewal failed. Response: {Response}", responseContent);
                        return null;
                    }
                }

                await Task.Delay(3000);
            }

            _logger.LogError("SAS URI renewal timed out after {MaxAttempts} attempts", maxAttempts);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to renew SAS URI");
            return null;
        }
    }

    private async Task CommitContentFileAsync(string appId, string contentVersionId, string fileId, IntunewinMetadata metadata)
    {
        // The encryption fields come from Detection.xml through ParseIntunewinMetadataAsync. Any
        // the package lacked are sent as empty strings.
        var commitPayload = new Dictionary<string, object>
        {
            ["fileEncryptionInfo"] = new Dictionary<string, object>
            {
                ["encryptionKey"] = metadata.EncryptionKey,
                ["macKey"] = metadata.MacKey,
                ["initializationVector"] = metadata.InitializationVector,
                ["mac"] = metadata.Mac,
                ["profileIdentifier"] = metadata.ProfileIdentifier,
                ["fileDigest"] = metadata.FileDigest,
                ["fileDigestAlgorithm"] = metadata.FileDigestAlgorithm
            }
        };

        var json = System.Text.Json.JsonSerializer.Serialize(commitPayload);

        // Log what we're sending to help debug TechnicallyNotValid errors (keys only as present/length)
        _logger.LogInformation("Committing content file with encryption info:");
        // Keys are logged only as set or empty, with their length. The IV, mac and digest show at
        // most their first 10 characters.
        _logger.LogInformation("  encryptionKey: {EncKey} (len={Len})",
            string.IsNullOrEmpty(metadata.EncryptionKey) ? "(EMPTY!)" : "(set)",
            metadata.EncryptionKey?.Length ?? 0);
        _logger.LogInformation("  macKey: {MacKey} (len={Len})",
            string.IsNullOrEmpty(metadata.MacKey) ? "(EMPTY!)" : "(set)",
            metadata.MacKey?.Length ?? 0);
        _logger.LogInformation("  initializationVector: {IV} (len={Len})",
            string.IsNullOrEmpty(metadata.InitializationVector) ? "(EMPTY!)" : metadata.InitializationVector.Substring(0, Math.Min(10, metadata.InitializationVector.Length)) + "...",
            metadata.InitializationVector?.Length ?? 0);
        _logger.LogInformation("  mac: {Mac} (len={Len})",
            string.IsNullOrEmpty(metadata.Mac) ? "(EMPTY!)" : metadata.Mac.Substring(0, Math.Min(10, metadata.Mac.Length)) + "...",
            metadata.Mac?.Length ?? 0);
        _logger.LogInformation("  profileIdentifier: {ProfileId}", metadata.ProfileIdentifier);
        _logger.LogInformation("  fileDigest: {Digest} (len={Len})",
            string.IsNullOrEmpty(metadata.FileDigest) ? "(EMPTY!)" : metadata.FileDigest.Substring(0, Math.Min(10, metadata.FileDigest.Length)) + "...",
            metadata.FileDigest?.Length ?? 0);
        _logger.LogInformation("  fileDigestAlgorithm: {DigestAlg}", metadata.FileDigestAlgorithm);

        using var httpClient = _httpClientFactory.CreateClient();
        var token = await GetAccessTokenAsync();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var commitUrl = $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions/{contentVersionId}/files/{fileId}/commit";
        _logger.LogInformation("Sending commit request to: {Url}", commitUrl);
        // A successful POST only starts the commit; WaitForCommitAsync then polls until Graph
        // reports the outcome.
        var response = await httpClient.PostAsync(commitUrl, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        var responseContent = await response.Content.ReadAsStringAsync();
        _logger.LogInformation("Commit response: {StatusCode} - {Response}", response.StatusCode, responseContent);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Graph API error committing content file: {StatusCode} - {Response}", response.StatusCode, responseContent);
            throw new InvalidOperationException($"Graph API error: {response.StatusCode} - {responseContent}");
        }

        // Wait for commit to complete
        await WaitForCommitAsync(appId, contentVersionId, fileId);
        _logger.LogInformation("Content file committed successfully");
    }

    private async Task WaitForCommitAsync(string appId, string contentVersionId, string fileId)
    {
        // 120 polls. With the progressive delay alone that is 5×1 + 10×3 + 15×5 + 90×10 = 1010 s,
        // about 17 minutes, before the TimeoutException.
        const int maxAttempts = 120;
        const int maxRetries = 5; // Max times to keep polling after a failed commit state
        int attempt = 0;
        int failedCount = 0;

        using var httpClient = _httpClientFactory.CreateClient();
        var token = await GetAccessTokenAsync();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        _logger.LogInformation(
            "Waiting for file commit: appId={AppId}, contentVersionId={ContentVersionId}, fileId={FileId}",
            appId, contentVersionId, fileId);

        while (attempt < maxAttempts)
        {
            var getFileUrl = $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}/microsoft.graph.win32LobApp/contentVersions/{contentVersionId}/files/{fileId}";
            var response = await httpClient.GetAsync(getFileUrl);

            var responseContent = await response.Content.ReadAsStringAsync();

            // An HTTP error waits a flat 2 seconds and uses up an attempt.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Graph API error polling commit status: {StatusCode} - {Response}", response.StatusCode, responseContent);
                await Task.Delay(2000);
                attempt++;
                continue;
            }

            var doc = System.Text.Json.JsonDocument.Parse(responseContent);
            var uploadState = doc.RootElement.GetProperty("uploadState").GetString();

            if (attempt == 0 || attempt % 5 == 0 || uploadState == "commitFileFailed" || uploadState == "commitFileSuccess")
            {
                _logger.LogInformation(
                    "Commit status (attempt {Attempt}): uploadState={UploadState}, fullResponse={Response}",
                    attempt + 1, uploadState, responseContent);
            }

            if (uploadState == "commitFileSuccess")
            {
                _logger.LogInformation("File commit succeeded after {Attempts} attempts", attempt + 1);
                return;
            }

            if (uploadState == "commitFileFailed")
            {
                failedCount++;
                // Five failed states are tolerated, with 5 second waits between them; the sixth
                // throws InvalidOperationException.
                if (failedCount <= maxRetries)
                {
                    _logger.LogWarning("Commit failed (attempt {FailedCount}/{MaxRetries}), will retry...",
                        failedCount, maxRetries);
                    await Task.Delay(5000);
                    attempt++;
                    continue;
                }
                else
                {
                    _logger.LogError("Commit permanently failed for app {AppId}. Full response: {Response}", appId, responseContent);
                    throw new InvalidOperationException($"File commit failed");
                }
            }

            await GetProgressiveDelay(attempt);
            attempt++;
        }

        throw new TimeoutException("Timed out waiting for file commit");
    }

    private async Task FinalizeAppAsync(string appId, string contentVersionId)
    {
        // Sets committedContentVersion through PATCH. Both publish paths call this last, only
        // after WaitForCommitAsync has returned success.
        var updatePayload = new Dictionary<string, object>
        {
            ["@odata.type"] = "#microsoft.graph.win32LobApp",
            ["committedContentVersion"] = contentVersionId
        };

        var json = System.Text.Json.JsonSerializer.Serialize(updatePayload);
        _logger.LogDebug("Finalizing app with payload: {Json}", json);

        using var httpClient = _httpClientFactory.CreateClient();
        var token = await GetAccessTokenAsync();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await httpClient.PatchAsync(
            $"{_graphBetaUrl}/deviceAppManagement/mobileApps/{appId}",
            new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            _logger.LogError("Graph API error finalizing app: {StatusCode} - {Response}",
                response.StatusCode, err);
            throw new InvalidOperationException($"Graph API error: {response.StatusCode} - {err}");
        }

        _logger.LogInformation("App {AppId} finalized with content version {ContentVersionId}", appId, contentVersionId);
    }
}
