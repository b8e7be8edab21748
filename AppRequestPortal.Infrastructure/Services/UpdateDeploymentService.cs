/*
 * Runs a staged rollout of an app update across ordered rings of target groups.
 * CreateDeploymentAsync copies the app's ring settings (template rings, custom rings, or one
 * AllDevices/AllUsers ring) into a new deployment in Packaging status. OnPackagingCompleteAsync
 * stores the Intune app ID, activates the lowest ring and schedules the others by cumulative
 * delays. Each later run of ProcessRingProgressionAsync starts a due ring once the active ring
 * passes a health gate built from device install states read through Graph. Pause, resume,
 * advance, cancel and rollback change the status, all through the shared AppDbContext, and status
 * changes become telemetry events when a TelemetryClient is supplied.
 */
using System.Text;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Service for managing cascading update deployments across rings.
/// </summary>
public class UpdateDeploymentService
{
    /// <summary>
    /// Entities loaded by one method are changed in memory and written by SaveChangesAsync on this
    /// same context, so changes from helpers such as ActivateRingAsync persist only when the caller
    /// saves.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly IIntuneService _intuneService;
    /// <summary>
    /// Only its request adapter is used, for the base URL and for building an authorized request in
    /// the health check.
    /// </summary>
    private readonly GraphServiceClient _graphClient;
    private readonly ILogger<UpdateDeploymentService> _logger;
    /// <summary>
    /// Optional; when null, TrackDeploymentStatusChange does nothing and only logging remains.
    /// </summary>
    private readonly TelemetryClient? _telemetryClient;

    /// <summary>
    /// The telemetry client defaults to null, so the service also works where Application Insights
    /// is not registered.
    /// </summary>
    public UpdateDeploymentService(
        AppDbContext dbContext,
        IIntuneService intuneService,
        GraphServiceClient graphClient,
        ILogger<UpdateDeploymentService> logger,
        TelemetryClient? telemetryClient = null)
    {
        _dbContext = dbContext;
        _intuneService = intuneService;
        _graphClient = graphClient;
        _logger = logger;
        _telemetryClient = telemetryClient;
    }

    /// <summary>
    /// Track deployment status change as custom telemetry event.
    /// </summary>
    private void TrackDeploymentStatusChange(UpdateDeployment deployment, UpdateDeploymentStatus previousStatus, string? reason = null)
    {
        // Without a client there is nothing to send, so callers can invoke this unconditionally.
        if (_telemetryClient == null) return;

        // Measured from InitiatedAt, so it is the age of the whole deployment, not the time spent
        // in the previous status.
        var elapsedMs = (DateTime.UtcNow - deployment.InitiatedAt).TotalMilliseconds;

        // Property values must be strings, so null versions and a null packaging job ID are sent
        // as empty strings.
        var properties = new Dictionary<string, string>
        {
            ["DeploymentId"] = deployment.Id,
            ["AppId"] = deployment.AppId,
            ["FromVersion"] = deployment.FromVersion ?? "",
            ["ToVersion"] = deployment.ToVersion ?? "",
            ["PreviousStatus"] = previousStatus.ToString(),
            ["NewStatus"] = deployment.Status.ToString(),
            ["CurrentRingOrder"] = deployment.CurrentRingOrder.ToString(),
            ["PackagingJobId"] = deployment.PackagingJobId ?? ""
        };

        if (!string.IsNullOrEmpty(reason))
        {
            // Long reasons are cut to their first 1024 characters; a 1500-character pause reason
            // keeps characters 0 to 1023.
            properties["Reason"] = reason.Length > 1024 ? reason[..1024] : reason;
        }

        // Invariant "F0" gives whole milliseconds with no group separators, e.g. 3600000.4 becomes
        // "3600000" on any server culture.
        properties["ElapsedMs"] = elapsedMs.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);

        var telemetry = new EventTelemetry("UpdateDeployment.StatusChanged");
        foreach (var kvp in properties)
        {
            telemetry.Properties[kvp.Key] = kvp.Value;
        }

        // The client was checked for null at the top, which is why the null-forgiving operator is
        // used here.
        _telemetryClient!.TrackEvent(telemetry);
    }

    /// <summary>
    /// Create a new update deployment from app ring settings.
    /// </summary>
    public async Task<UpdateDeployment> CreateDeploymentAsync(
        string appId, string fromVersion, string toVersion, string initiatedBy)
    {
        // FindAsync looks the app up by key; an unknown app ID throws before any deployment row is
        // written.
        var app = await _dbContext.Apps.FindAsync(appId)
            ?? throw new InvalidOperationException($"App {appId} not found");

        // Check if there is already an active deployment for this app
        var hasActiveDeployment = await _dbContext.UpdateDeployments
            .AnyAsync(d =>
                d.AppId == appId &&
                (d.Status == UpdateDeploymentStatus.Packaging
                || d.Status == UpdateDeploymentStatus.InProgress
                || d.Status == UpdateDeploymentStatus.Paused));
        // Only one active deployment per app is allowed; Packaging, InProgress and Paused count as
        // active, while Completed, Cancelled, RolledBack and Failed do not.
        if (hasActiveDeployment)
        {
            throw new InvalidOperationException(
                $"App {appId} already has an active deployment. Cancel or complete it first.");
        }

        // Load the app's ring configuration
        var ringConfig = await _dbContext.AppUpdateRingConfigs
            .Include(c => c.Template).ThenInclude(t => t!.Rings.OrderBy(r => r.RingOrder)).ThenInclude(r => r.Groups)
            .Include(c => c.CustomRings.OrderBy(r => r.RingOrder)).ThenInclude(r => r.Groups)
            .FirstOrDefaultAsync(c => c.AppId == appId);

        // A missing config row or UseRings false both lead to the single-ring branch further down.
        bool useRings = ringConfig?.UseRings == true;

        // When rings are used, exactly one of these two ends up non-null, and the copy branches
        // below rely on that to pick a source.
        IEnumerable<UpdateRingTemplateRing>? effectiveRings = null;
        IEnumerable<AppUpdateRing>? customRings = null;

        if (useRings)
        {
            // Determine which ring set to use
            if (ringConfig!.TemplateId != null && ringConfig.Template?.Rings != null)
            {
                // Template rings win when a TemplateId is set and the template was loaded with its
                // rings; otherwise custom rings are used even if a TemplateId is present.
                effectiveRings = ringConfig.Template.Rings.OrderBy(r => r.RingOrder);
            }
            else
            {
                customRings = ringConfig!.CustomRings.OrderBy(r => r.RingOrder);
            }

            // The chosen set must be non-empty; a template with zero rings throws here even when
            // custom rings exist, because customRings stays null in that case.
            if ((effectiveRings == null || !effectiveRings.Any()) && (customRings == null || !customRings.Any()))
            {
                throw new InvalidOperationException("Ring configuration has no rings defined.");
            }
        }
        // If !useRings, skip ring loading and create a single-ring deployment below.

        // Create the deployment record
        var deployment = new UpdateDeployment
        {
            AppId = appId,
            FromVersion = fromVersion,
            ToVersion = toVersion,
            Status = UpdateDeploymentStatus.Packaging,
            InitiatedBy = initiatedBy,
            MinSuccessRatePercent = ringConfig?.Template?.MinSuccessRatePercent ?? 95,
            MaxFailureRatePercent = ringConfig?.Template?.MaxFailureRatePercent ?? 10,
            MinEvaluationPeriodHours = ringConfig?.Template?.MinEvaluationPeriodHours ?? 24
        };

        // Copy ring configuration from config or template
        if (effectiveRings != null)
        {
            // The thresholds set above come from the template alone; with custom rings and no
            // loaded template, or with no config, the defaults 95, 10 and 24 apply.
            foreach (var ringDef in effectiveRings)
            {
                // Each template ring is copied field by field into the deployment's own ring row,
                // so the deployment keeps the values it started with; TargetType is not set here,
                // unlike the single ring, and every ring starts as Waiting until packaging
                // finishes.
                var ring = new UpdateDeploymentRing
                {
                    UpdateDeploymentId = deployment.Id,
                    RingOrder = ringDef.RingOrder,
                    RingName = ringDef.Name,
                    DelayDays = ringDef.DelayDays,
                    AvailableAfterDays = ringDef.AvailableAfterDays,
                    AvailableAtTime = ringDef.AvailableAtTime,
                    DeadlineAfterDays = ringDef.DeadlineAfterDays,
                    DeadlineAtTime = ringDef.DeadlineAtTime,
                    InstallBehavior = ringDef.InstallBehavior,
                    DeviceRestartBehavior = ringDef.DeviceRestartBehavior,
                    EndUserNotification = ringDef.EndUserNotification,
                    DeliveryOptimizationPriority = ringDef.DeliveryOptimizationPriority,
                    FilterId = ringDef.FilterId,
                    FilterName = ringDef.FilterName,
                    FilterType = ringDef.FilterType,
                    RestartGracePeriodEnabled = ringDef.RestartGracePeriodEnabled,
                    RestartGracePeriodMinutes = ringDef.RestartGracePeriodMinutes,
                    RestartCountdownMinutes = ringDef.RestartCountdownMinutes,
                    AllowSnoozeRestart = ringDef.AllowSnoozeRestart,
                    SnoozeDurationMinutes = ringDef.SnoozeDurationMinutes,
                    UseDeviceTimeZone = ringDef.UseDeviceTimeZone,
                    Status = DeploymentRingStatus.Waiting
                };

                // Copy groups
                foreach (var groupDef in ringDef.Groups)
                {
                    // Groups are copied as well, because ActivateRingAsync creates one Intune
                    // assignment per copied group and records its assignment ID on that group row.
                    ring.Groups.Add(new UpdateDeploymentRingGroup
                    {
                        DeploymentRingId = ring.Id,
                        EntraGroupId = groupDef.EntraGroupId,
                        EntraGroupName = groupDef.EntraGroupName
                    });
                }

                deployment.Rings.Add(ring);
            }
        }
        else if (customRings != null)
        {
            foreach (var ringDef in customRings)
            {
                // Same mapping as the template loop, from custom ring rows; a new ring setting has
                // to be added to both loops to reach deployments from either source.
                var ring = new UpdateDeploymentRing
                {
                    UpdateDeploymentId = deployment.Id,
                    RingOrder = ringDef.RingOrder,
                    RingName = ringDef.Name,
                    DelayDays = ringDef.DelayDays,
                    AvailableAfterDays = ringDef.AvailableAfterDays,
                    AvailableAtTime = ringDef.AvailableAtTime,
                    DeadlineAfterDays = ringDef.DeadlineAfterDays,
                    DeadlineAtTime = ringDef.DeadlineAtTime,
                    InstallBehavior = ringDef.InstallBehavior,
                    DeviceRestartBehavior = ringDef.DeviceRestartBehavior,
                    EndUserNotification = ringDef.EndUserNotification,
                    DeliveryOptimizationPriority = ringDef.DeliveryOptimizationPriority,
                    FilterId = ringDef.FilterId,
                    FilterName = ringDef.FilterName,
                    FilterType = ringDef.FilterType,
                    RestartGracePeriodEnabled = ringDef.RestartGracePeriodEnabled,
                    RestartGracePeriodMinutes = ringDef.RestartGracePeriodMinutes,
                    RestartCountdownMinutes = ringDef.RestartCountdownMinutes,
                    AllowSnoozeRestart = ringDef.AllowSnoozeRestart,
                    SnoozeDurationMinutes = ringDef.SnoozeDurationMinutes,
                    UseDeviceTimeZone = ringDef.UseDeviceTimeZone,
                    Status = DeploymentRingStatus.Waiting
                };

                // Copy groups
                foreach (var groupDef in ringDef.Groups)
                {
                    ring.Groups.Add(new UpdateDeploymentRingGroup
                    {
                        DeploymentRingId = ring.Id,
                        EntraGroupId = groupDef.EntraGroupId,
                        EntraGroupName = groupDef.EntraGroupName
                    });
                }

                deployment.Rings.Add(ring);
            }
        }
        else
        {
            // No rings configured — create a single ring for the target (AllDevices or AllUsers)
            var singleTarget = ringConfig?.RinglessTarget == "AllUsers" ? "AllUsers" : "AllDevices";
            // Any RinglessTarget other than exactly "AllUsers", including a null config or
            // "allusers" in lower case, gives an AllDevices ring.
            var singleName = singleTarget == "AllUsers" ? "All Users" : "All Devices";
            // The single ring has RingOrder 1, no delay and no groups; its TargetType sends
            // ActivateRingAsync down the one-assignment path, and a blank filter type is stored as
            // "None".
            var singleRing = new UpdateDeploymentRing
            {
                UpdateDeploymentId = deployment.Id,
                RingOrder = 1,
                RingName = singleName,
                DelayDays = 0,
                TargetType = singleTarget,
                FilterId = ringConfig?.RinglessFilterId,
                FilterName = ringConfig?.RinglessFilterName,
                FilterType = string.IsNullOrWhiteSpace(ringConfig?.RinglessFilterType) ? "None" : ringConfig!.RinglessFilterType!,
                Status = DeploymentRingStatus.Waiting
            };
            deployment.Rings.Add(singleRing);
        }

        // Adding the deployment also adds the rings and groups attached to it, so a single
        // SaveChangesAsync inserts the whole tree.
        _dbContext.UpdateDeployments.Add(deployment);
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation(
            "Created update deployment {DeploymentId} for app {AppId}: {From} -> {To} with {RingCount} rings",
            deployment.Id, appId, fromVersion, toVersion, deployment.Rings.Count);

        return deployment;
    }

    /// <summary>
    /// Process a deployment after its packaging job has completed. Sets the RC app ID, activates ring 1.
    /// </summary>
    public async Task OnPackagingCompleteAsync(string deploymentId, string updateIntuneAppId)
    {
        // LoadDeploymentAsync throws for an unknown ID and loads rings with their groups, which
        // ActivateRingAsync needs.
        var deployment = await LoadDeploymentAsync(deploymentId);

        var previousStatus = deployment.Status;
        // The app ID must be set before ActivateRingAsync, which returns without activating
        // anything when it is empty.
        deployment.UpdateIntuneAppId = updateIntuneAppId;
        deployment.Status = UpdateDeploymentStatus.InProgress;
        TrackDeploymentStatusChange(deployment, previousStatus, "Packaging complete, ring rollout starting");

        // Activate ring 1
        var ring1 = deployment.Rings.OrderBy(r => r.RingOrder).First();
        // CreateDeploymentAsync always adds at least one ring, so the First call above has a ring
        // to pick here.
        await ActivateRingAsync(deployment, ring1);

        // Pre-schedule subsequent rings based on cumulative delays
        var subsequentRings = deployment.Rings.OrderBy(r => r.RingOrder).Skip(1).ToList();
        // Delays add up from the moment packaging completes, not from each ring's actual start:
        // DelayDays 3 and 5 for rings 2 and 3 schedule them at +3 and +8 days.
        var cumulativeDate = DateTime.UtcNow;
        foreach (var ring in subsequentRings)
        {
            cumulativeDate = cumulativeDate.AddDays(ring.DelayDays);
            // Scheduled rings are what ProcessRingProgressionAsync looks for; they stay Scheduled
            // until their date has passed and the health gate lets them through.
            ring.Status = DeploymentRingStatus.Scheduled;
            ring.ScheduledStartDate = cumulativeDate;
        }

        // Records the ring activated here, the lowest RingOrder.
        deployment.CurrentRingOrder = ring1.RingOrder;

        // A single ring has no ring to advance to, so it completes at once
        if (subsequentRings.Count == 0)
        {
            // With only one ring, ring and deployment are marked Completed at once; the ring's
            // Intune assignment stays in place.
            ring1.Status = DeploymentRingStatus.Completed;
            ring1.CompletedDate = DateTime.UtcNow;
            deployment.Status = UpdateDeploymentStatus.Completed;
            deployment.CompletedAt = DateTime.UtcNow;
        }
        // One save writes the app ID, statuses, schedule dates and assignment IDs together.
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation(
            "Deployment {DeploymentId} packaging complete. Ring 1 ({RingName}) activated. {RemainingRings} rings scheduled.",
            deploymentId, ring1.RingName, subsequentRings.Count);
    }

    /// <summary>
    /// Called by the timer function to check if any deployment's current ring delay has expired.
    /// Evaluates health metrics before advancing.
    /// </summary>
    public async Task ProcessRingProgressionAsync()
    {
        // Only InProgress deployments are loaded, so Paused, Packaging and finished ones never
        // advance here.
        var activeDeployments = await _dbContext.UpdateDeployments
            .Include(d => d.Rings.OrderBy(r => r.RingOrder))
                .ThenInclude(r => r.Groups)
            .Where(d => d.Status == UpdateDeploymentStatus.InProgress)
            .ToListAsync();

        foreach (var deployment in activeDeployments)
        {
            // The next ring is the lowest-ordered Scheduled ring; rings always start in RingOrder.
            var nextRing = deployment.Rings
                .Where(r => r.Status == DeploymentRingStatus.Scheduled)
                .OrderBy(r => r.RingOrder)
                .FirstOrDefault();

            // No Scheduled ring, or one without a date, means nothing can start this run.
            if (nextRing == null || nextRing.ScheduledStartDate == null)
                continue;

            // Not due yet; the loop checks again on a later run.
            if (nextRing.ScheduledStartDate > DateTime.UtcNow)
                continue;

            // Evaluate health: check evaluation period and success/failure thresholds
            var currentRing = deployment.Rings
                .FirstOrDefault(r => r.Status == DeploymentRingStatus.Active);

            // The health gate only runs when a ring is Active and MinSuccessRatePercent is above
            // zero; a value of 0 lets each ring start as soon as its date passes.
            if (currentRing != null && deployment.MinSuccessRatePercent > 0)
            {
                // Check minimum evaluation period
                var ringStartDate = currentRing.ActualStartDate ?? DateTime.UtcNow;
                // A ring started at 10:00 with a 24-hour period is not evaluated before 10:00 the
                // next day; a ring without ActualStartDate is treated as starting now.
                var evaluationEnd = ringStartDate.AddHours(deployment.MinEvaluationPeriodHours);
                if (DateTime.UtcNow < evaluationEnd)
                {
                    _logger.LogDebug(
                        "Deployment {DeploymentId} ring {RingName}: evaluation period not met (until {EvalEnd})",
                        deployment.Id, currentRing.RingName, evaluationEnd);
                    continue;
                }

                // Query device install statuses from Graph API
                var healthResult = await CheckRingHealthAsync(deployment, currentRing);

                // Failures are checked before successes and the comparison is strict: 12 failed of
                // 100 (12%) against 10% pauses, while exactly 10% does not.
                if (healthResult.FailureRate > deployment.MaxFailureRatePercent)
                {
                    // Pause the deployment — failures exceed threshold
                    var previousPauseStatus = deployment.Status;
                    // A paused deployment is no longer InProgress, so later runs skip it until
                    // ResumeAsync or another status change.
                    deployment.Status = UpdateDeploymentStatus.Paused;
                    deployment.PausedAt = DateTime.UtcNow;
                    deployment.PausedBy = "System (Health Check)";
                    deployment.PauseReason = $"Ring '{currentRing.RingName}' failure rate {healthResult.FailureRate:F0}% exceeds threshold {deployment.MaxFailureRatePercent}% ({healthResult.Failed} of {healthResult.Total} devices failed)";
                    _logger.LogWarning(
                        "Deployment {DeploymentId} auto-paused: {Reason}",
                        deployment.Id, deployment.PauseReason);
                    // Saved before telemetry so the pause is stored even if tracking throws.
                    await _dbContext.SaveChangesAsync();
                    TrackDeploymentStatusChange(deployment, previousPauseStatus, deployment.PauseReason);
                    continue;
                }

                // Pending devices count against the success rate: 90 installed of 100 is 90%,
                // below 95%, so the ring is held and checked again next run.
                if (healthResult.SuccessRate < deployment.MinSuccessRatePercent)
                {
                    // Not enough devices succeeded yet — keep waiting
                    _logger.LogDebug(
                        "Deployment {DeploymentId} ring {RingName}: success rate {Rate:F0}% below threshold {Threshold}% ({Success}/{Total}). Waiting.",
                        deployment.Id, currentRing.RingName,
                        healthResult.SuccessRate, deployment.MinSuccessRatePercent,
                        healthResult.Succeeded, healthResult.Total);
                    continue;
                }

                _logger.LogInformation(
                    "Deployment {DeploymentId} ring {RingName} health check passed: {Rate:F0}% success ({Success}/{Total})",
                    deployment.Id, currentRing.RingName,
                    healthResult.SuccessRate, healthResult.Succeeded, healthResult.Total);
            }

            // Complete the current ring
            if (currentRing != null)
            {
                // The outgoing ring is marked Completed but its Intune assignments stay, so
                // devices reached earlier keep the update.
                currentRing.Status = DeploymentRingStatus.Completed;
                currentRing.CompletedDate = DateTime.UtcNow;
            }

            // Activate the next ring
            await ActivateRingAsync(deployment, nextRing);
            // Advances the ring pointer to the ring just activated.
            deployment.CurrentRingOrder = nextRing.RingOrder;

            // Check if all rings are done
            if (!deployment.Rings.Any(r => r.Status == DeploymentRingStatus.Scheduled ||
                                           r.Status == DeploymentRingStatus.Waiting))
            {
                // Reached once no ring is Scheduled or Waiting, i.e. right after the last ring is
                // activated; the deployment completes in the same run and the last ring stays
                // Active without a health evaluation.
                var previousCompleteStatus = deployment.Status;
                deployment.Status = UpdateDeploymentStatus.Completed;
                deployment.CompletedAt = DateTime.UtcNow;
                _logger.LogInformation(
                    "Deployment {DeploymentId} completed. All rings deployed.",
                    deployment.Id);
                await _dbContext.SaveChangesAsync();
                TrackDeploymentStatusChange(deployment, previousCompleteStatus, "All rings deployed");
            }
            else
            {
                // Other paths still need the ring changes and new assignment IDs stored.
                await _dbContext.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Pause a deployment.
    /// </summary>
    public async Task PauseAsync(string deploymentId, string reason, string pausedBy)
    {
        var deployment = await LoadDeploymentAsync(deploymentId);

        // Only InProgress deployments can be paused; a Packaging deployment cannot.
        if (deployment.Status != UpdateDeploymentStatus.InProgress)
            throw new InvalidOperationException($"Cannot pause deployment in status {deployment.Status}");

        var prevStatus = deployment.Status;
        // Pause fields record who paused and why; ResumeAsync clears them again.
        deployment.Status = UpdateDeploymentStatus.Paused;
        deployment.PausedAt = DateTime.UtcNow;
        deployment.PausedBy = pausedBy;
        deployment.PauseReason = reason;
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Deployment {DeploymentId} paused by {PausedBy}: {Reason}", deploymentId, pausedBy, reason);
        TrackDeploymentStatusChange(deployment, prevStatus, $"Paused by {pausedBy}: {reason}");
    }

    /// <summary>
    /// Resume a paused deployment.
    /// </summary>
    public async Task ResumeAsync(string deploymentId)
    {
        var deployment = await LoadDeploymentAsync(deploymentId);

        // Only Paused deployments resume, whether paused manually or by the health check.
        if (deployment.Status != UpdateDeploymentStatus.Paused)
            throw new InvalidOperationException($"Cannot resume deployment in status {deployment.Status}");

        var prevStatus = deployment.Status;
        // Schedule dates are not moved, so a ring whose date passed during the pause becomes due
        // on the next progression run, still subject to the health gate.
        deployment.Status = UpdateDeploymentStatus.InProgress;
        deployment.PausedAt = null;
        deployment.PausedBy = null;
        deployment.PauseReason = null;
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Deployment {DeploymentId} resumed", deploymentId);
        TrackDeploymentStatusChange(deployment, prevStatus, "Resumed by admin");
    }

    /// <summary>
    /// Manually advance the deployment to the next ring immediately.
    /// </summary>
    public async Task AdvanceAsync(string deploymentId)
    {
        var deployment = await LoadDeploymentAsync(deploymentId);

        // Advancing requires InProgress, since ProcessRingProgressionAsync only looks at
        // InProgress deployments.
        if (deployment.Status != UpdateDeploymentStatus.InProgress)
            throw new InvalidOperationException($"Cannot advance deployment in status {deployment.Status}");

        var nextRing = deployment.Rings
            .Where(r => r.Status == DeploymentRingStatus.Scheduled)
            .OrderBy(r => r.RingOrder)
            .FirstOrDefault();

        // Throws when the last ring has already been started and none is Scheduled.
        if (nextRing == null)
            throw new InvalidOperationException("No more rings to advance to.");

        // Set scheduled date to now so the progression run picks it up
        nextRing.ScheduledStartDate = DateTime.UtcNow;
        // The new date is saved first so it stays even when the health gate below holds the ring
        // back.
        await _dbContext.SaveChangesAsync();

        // Process immediately
        await ProcessRingProgressionAsync();

        // The health gate may hold the ring back; it then starts on a later run once it passes
        if (nextRing.Status != DeploymentRingStatus.Active)
            throw new InvalidOperationException($"Ring {nextRing.RingOrder} was not started: the current ring has not passed its health check.");

        // The progression run above covers every InProgress deployment, not only this one, so
        // other due rings may start as well.
        _logger.LogInformation("Deployment {DeploymentId} manually advanced to ring {RingOrder}", deploymentId, nextRing.RingOrder);
    }

    /// <summary>
    /// Cancel a deployment and remove all assignments.
    /// </summary>
    public async Task CancelAsync(string deploymentId)
    {
        var deployment = await LoadDeploymentAsync(deploymentId);

        // Packaging, InProgress, Paused and Failed deployments can be cancelled; Completed and
        // Cancelled cannot.
        if (deployment.Status == UpdateDeploymentStatus.Completed || deployment.Status == UpdateDeploymentStatus.Cancelled)
            throw new InvalidOperationException($"Cannot cancel deployment in status {deployment.Status}");

        // Remove all active assignments
        await RemoveActiveAssignmentsAsync(deployment);

        // Mark remaining rings as skipped
        foreach (var ring in deployment.Rings.Where(r => r.Status != DeploymentRingStatus.Completed))
        {
            // Waiting, Scheduled and Active rings all become Skipped; Active ones have just had
            // their assignments removed.
            ring.Status = DeploymentRingStatus.Skipped;
        }

        var previousStatus = deployment.Status;
        // CompletedAt doubles as the time the deployment ended, whatever the final status.
        deployment.Status = UpdateDeploymentStatus.Cancelled;
        deployment.CompletedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Deployment {DeploymentId} cancelled", deploymentId);
        TrackDeploymentStatusChange(deployment, previousStatus, "Cancelled by admin");
    }

    /// <summary>
    /// Roll back a deployment by removing all assignments from active and skipping remaining rings.
    /// </summary>
    public async Task RollbackAsync(string deploymentId)
    {
        var deployment = await LoadDeploymentAsync(deploymentId);

        // Unlike cancel, a Packaging deployment cannot be rolled back.
        if (deployment.Status != UpdateDeploymentStatus.InProgress && deployment.Status != UpdateDeploymentStatus.Paused)
            throw new InvalidOperationException($"Cannot rollback deployment in status {deployment.Status}");

        // Remove all active assignments
        await RemoveActiveAssignmentsAsync(deployment);

        // Mark rings as skipped
        foreach (var ring in deployment.Rings.Where(r =>
            r.Status == DeploymentRingStatus.Active ||
            r.Status == DeploymentRingStatus.Scheduled ||
            r.Status == DeploymentRingStatus.Waiting))
        {
            // Completed rings keep their status and their Intune assignments; only the listed
            // statuses are skipped.
            ring.Status = DeploymentRingStatus.Skipped;
        }

        var previousRollbackStatus = deployment.Status;
        // Removal failures were only logged by RemoveActiveAssignmentsAsync, so the status changes
        // even if some assignments could not be deleted.
        deployment.Status = UpdateDeploymentStatus.RolledBack;
        deployment.CompletedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Deployment {DeploymentId} rolled back", deploymentId);
        TrackDeploymentStatusChange(deployment, previousRollbackStatus, "Halt rollout by admin");
    }

    // --- Health Check Methods ---

    private record RingHealthResult(int Total, int Succeeded, int Failed, int Pending, double SuccessRate, double FailureRate);

    /// <summary>
    /// Queries Graph API for device install statuses on the update app and calculates health metrics.
    /// </summary>
    private async Task<RingHealthResult> CheckRingHealthAsync(UpdateDeployment deployment, UpdateDeploymentRing ring)
    {
        // Every failure path returns 100% success and 0% failure, so errors never pause a
        // deployment or hold a ring back.
        try
        {
            // Without an app ID there is nothing to query, and the ring is treated as healthy.
            if (string.IsNullOrEmpty(deployment.UpdateIntuneAppId))
                return new RingHealthResult(0, 0, 0, 0, 100, 0);

            // Query device install statuses for the update app
            var graphBetaUrl = _graphClient.RequestAdapter.BaseUrl!.Replace("/v1.0", "/beta");
            // The statuses are for the whole update app, so devices from earlier rings count too;
            // one request of up to 1000 rows is read, with only installState selected, and no
            // further pages are fetched.
            var requestUrl = $"{graphBetaUrl}/deviceAppManagement/mobileApps/{deployment.UpdateIntuneAppId}/deviceStatuses?$top=1000&$select=installState";
            // Built as a Kiota request so the Graph adapter can add its authentication when
            // converting it below.
            var request = new Microsoft.Kiota.Abstractions.RequestInformation
            {
                HttpMethod = Microsoft.Kiota.Abstractions.Method.GET,
                URI = new Uri(requestUrl)
            };

            // Conversion yields an HttpRequestMessage carrying the adapter's authorization header.
            var nativeRequest = await _graphClient.RequestAdapter.ConvertToNativeRequestAsync<HttpRequestMessage>(request);
            using var httpClient = new HttpClient();
            if (nativeRequest?.Headers.Authorization != null)
            {
                // The header is copied onto the client's defaults so the request is authorized
                // even if the converted message lost it.
                httpClient.DefaultRequestHeaders.Authorization = nativeRequest.Headers.Authorization;
            }

            // If conversion returned null, a plain GET without an authorization header is sent
            // instead.
            using var response = await httpClient.SendAsync(nativeRequest ?? new HttpRequestMessage(HttpMethod.Get, requestUrl));
            // A non-success status is logged and treated as healthy rather than thrown.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Health check Graph API call failed with status {Status} for deployment {DeploymentId}",
                    response.StatusCode, deployment.Id);
                return new RingHealthResult(0, 0, 0, 0, 100, 0); // Don't block on errors
            }

            var content = await response.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(content);
            // A body without a "value" array throws here and ends in the catch, which also reports
            // healthy.
            var values = doc.RootElement.GetProperty("value");
            var total = values.GetArrayLength();

            // Zero reporting devices cannot be judged, so they yield 100% success.
            if (total == 0)
            {
                // No devices reporting yet — allow advancement (can't evaluate)
                return new RingHealthResult(0, 0, 0, 0, 100, 0);
            }

            int succeeded = 0, failed = 0;
            foreach (var status in values.EnumerateArray())
            {
                // Matching is case-insensitive; installed and completed count as success, failed
                // and error as failure, and any other or null state is pending.
                var installState = status.GetProperty("installState").GetString()?.ToLowerInvariant();
                if (installState == "installed" || installState == "completed")
                    succeeded++;
                else if (installState == "failed" || installState == "error")
                    failed++;
            }

            // Pending is whatever is left, e.g. 100 total, 96 succeeded and 3 failed leave 1
            // pending.
            var pending = total - succeeded - failed;
            // Total is above zero here, so this gives 96.0 and 3.0 in that example; the zero
            // guards never apply.
            var successRate = total > 0 ? (double)succeeded / total * 100 : 100;
            var failureRate = total > 0 ? (double)failed / total * 100 : 0;

            return new RingHealthResult(total, succeeded, failed, pending, successRate, failureRate);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking ring health for deployment {DeploymentId}. Allowing advancement.",
                deployment.Id);
            return new RingHealthResult(0, 0, 0, 0, 100, 0); // Don't block on errors
        }
    }

    // --- Private helpers ---

    /// <summary>
    /// Activate a ring: set status, create Intune group assignments for its target groups.
    /// </summary>
    private async Task ActivateRingAsync(UpdateDeployment deployment, UpdateDeploymentRing ring)
    {
        // Without an Intune app ID the ring keeps its previous status and no assignment is made;
        // callers still go on to change and save other state.
        if (string.IsNullOrEmpty(deployment.UpdateIntuneAppId))
        {
            _logger.LogError(
                "Cannot activate ring — deployment {DeploymentId} has no Intune app ID",
                deployment.Id);
            return;
        }

        // The ring is marked Active before any assignment call, so it stays Active even if every
        // assignment fails.
        ring.Status = DeploymentRingStatus.Active;
        ring.ActualStartDate = DateTime.UtcNow;

        // For AllDevices / AllUsers rings, create a single assignment (Groups is empty)
        if (ring.TargetType == "AllDevices" || ring.TargetType == "AllUsers")
        {
            try
            {
                // One assignment for the whole target, with no group ID and the ring name in place
                // of a group name.
                var result = await _intuneService.CreateRingAssignmentAsync(
                    deployment.UpdateIntuneAppId,
                    ring,
                    entraGroupId: null,
                    entraGroupName: ring.RingName,
                    startDate: ring.ActualStartDate!.Value);

                if (result.Success)
                {
                    // Stored on the ring itself, where RemoveActiveAssignmentsAsync picks it up
                    // when cancelling or rolling back.
                    ring.IntuneAssignmentId = result.AssignmentId;
                }
                else
                {
                    _logger.LogWarning(
                        "Failed to create {Target} assignment for ringless deployment {DeploymentId}: {Error}",
                        ring.TargetType, deployment.Id, result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error creating {Target} assignment for ringless deployment {DeploymentId}",
                    ring.TargetType, deployment.Id);
            }
            // AllDevices and AllUsers rings never use their group list.
            return;
        }

        // Group-based ring activation: create assignments for each target group
        foreach (var group in ring.Groups)
        {
            try
            {
                // One assignment per group, all starting at the ring's actual start date.
                var result = await _intuneService.CreateRingAssignmentAsync(
                    deployment.UpdateIntuneAppId,
                    ring,
                    group.EntraGroupId,
                    group.EntraGroupName,
                    ring.ActualStartDate!.Value);

                if (result.Success)
                {
                    // Each group keeps its own assignment ID so it can be deleted individually
                    // later.
                    group.IntuneAssignmentId = result.AssignmentId;
                }
                else
                {
                    _logger.LogWarning(
                        "Failed to create assignment for ring {RingName}, group {GroupName}: {Error}",
                        ring.RingName, group.EntraGroupName, result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // A failing group is logged and skipped, so the remaining groups still get
                // assignments.
                _logger.LogError(ex,
                    "Error creating assignment for ring {RingName}, group {GroupName}",
                    ring.RingName, group.EntraGroupName);
                // Continue with other groups
            }
        }
    }

    /// <summary>
    /// Remove all active ring assignments from Intune.
    /// </summary>
    private async Task RemoveActiveAssignmentsAsync(UpdateDeployment deployment)
    {
        // Without an app ID no assignments can exist for it, so nothing is deleted.
        if (string.IsNullOrEmpty(deployment.UpdateIntuneAppId))
            return;

        // Only Active rings' assignments with a stored ID are removed: those of their groups,
        // and the ring's own for an AllDevices or AllUsers ring. Completed rings keep theirs.
        var assignedGroups = deployment.Rings
            .Where(r => r.Status == DeploymentRingStatus.Active)
            .SelectMany(r => r.Groups.Append(new UpdateDeploymentRingGroup { EntraGroupName = r.RingName, IntuneAssignmentId = r.IntuneAssignmentId }))
            .Where(g => !string.IsNullOrEmpty(g.IntuneAssignmentId));

        // Each Active ring adds a temporary group carrying the ring's own assignment ID; entries
        // without an ID, such as that temporary group on a group-based ring, are filtered out.
        foreach (var group in assignedGroups)
        {
            try
            {
                // Deletion uses the stored assignment ID.
                await _intuneService.DeleteAppAssignmentAsync(
                    deployment.UpdateIntuneAppId, group.IntuneAssignmentId!);
                _logger.LogInformation(
                    "Removed assignment {AssignmentId} for group {GroupName}",
                    group.IntuneAssignmentId, group.EntraGroupName);
            }
            catch (Exception ex)
            {
                // Failures are logged and the loop goes on, so one failed deletion does not stop
                // cancel or rollback.
                _logger.LogWarning(ex,
                    "Error removing assignment {AssignmentId}", group.IntuneAssignmentId);
            }
        }
    }

    /// <summary>
    /// Loads a deployment with its rings in RingOrder and each ring's groups, throwing when the ID
    /// does not exist.
    /// </summary>
    private async Task<UpdateDeployment> LoadDeploymentAsync(string deploymentId)
    {
        return await _dbContext.UpdateDeployments
            .Include(d => d.Rings.OrderBy(r => r.RingOrder))
                .ThenInclude(r => r.Groups)
            .FirstOrDefaultAsync(d => d.Id == deploymentId)
            ?? throw new InvalidOperationException($"Deployment {deploymentId} not found");
    }

    /// <summary>
    /// Clean up old completed/cancelled update deployments.
    /// Keeps recent deployments and removes old records beyond the specified limits.
    /// </summary>
    public async Task<int> CleanupOldDeploymentsAsync(int keepRecentCount = 100, int maxAgeInDays = 90)
    {
        // With the defaults, the 100 newest deployments by InitiatedAt are kept at any age; others
        // older than 90 days are deleted only if finished, so Packaging, InProgress and Paused
        // records are never removed.
        var cutoffDate = DateTime.UtcNow.AddDays(-maxAgeInDays);

        // Get the IDs of recent deployments to keep
        var recentIds = await _dbContext.UpdateDeployments
            .OrderByDescending(d => d.InitiatedAt)
            .Take(keepRecentCount)
            .Select(d => d.Id)
            .ToListAsync();

        // Find old completed/cancelled/rolled-back deployments to delete
        var oldDeployments = await _dbContext.UpdateDeployments
            .Where(d =>
                !recentIds.Contains(d.Id) &&
                d.InitiatedAt < cutoffDate &&
                (d.Status == UpdateDeploymentStatus.Completed ||
                 d.Status == UpdateDeploymentStatus.Cancelled ||
                 d.Status == UpdateDeploymentStatus.RolledBack ||
                 d.Status == UpdateDeploymentStatus.Failed))
            .ToListAsync();

        if (oldDeployments.Any())
        {
            // Removes only the deployment rows found above and saves once.
            _dbContext.UpdateDeployments.RemoveRange(oldDeployments);
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Cleaned up {Count} old update deployments",
                oldDeployments.Count);
        }

        // The number removed, 0 when nothing qualified.
        return oldDeployments.Count;
    }
}
