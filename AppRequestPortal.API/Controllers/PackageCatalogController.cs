/*
 * Serves the package catalog over HTTP to callers that pass the Helpdesk policy. It lists active
 * packages, reports sync history, builds a detail view and serves stored icons, and it edits local
 * metadata, icons and deployment options. Read endpoints use no-tracking queries. Write endpoints
 * load tracked rows and commit with SaveChangesAsync. A manual sync fetches every app from the
 * Intune service and inserts or updates catalog rows keyed by Intune package ID. It deactivates
 * active rows that Intune no longer returns and records the counts in a sync log row that is saved
 * before the work begins.
 */
using AppRequestPortal.Core;
using AppRequestPortal.Core.Entities;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using AppRequestPortal.API.Constants;
using AppRequestPortal.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Json;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// The class-level Helpdesk policy covers every action; an action that adds its own Authorize
/// attribute must satisfy both policies.
/// </summary>
[ApiController]
[Route("api/packages")]
[Authorize(Policy = "Helpdesk")]
public class PackageCatalogController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly IIntuneService _intuneService;

    public PackageCatalogController(AppDbContext context, IIntuneService intuneService)
    {
        _context = context;
        _intuneService = intuneService;
    }

    [HttpGet]
    public async Task<ActionResult> List()
    {
        // Icon bytes are left out of the projection; clients see HasIcon and fetch the image from
        // the icon endpoint instead.
        var packages = await _context.PackageCatalog
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.DisplayName)
            .Select(p => new
            {
                p.Id,
                p.IntunePackageId,
                p.DisplayName,
                p.Manufacturer,
                p.Version,
                p.Category,
                p.Description,
                p.IsFeatured,
                p.MinimumOS,
                p.HasIcon,
                p.IconContentType,
                p.LastSyncedAt
            })
            .ToListAsync();

        return Ok(packages);
    }

    [HttpGet("sync-status")]
    public async Task<ActionResult> GetSyncStatus()
    {
        // Most recent log by StartedAt, or null when no sync has ever run; it is the same row as
        // the first history item.
        var lastSync = await _context.CatalogSyncLogs
            .AsNoTracking()
            .OrderByDescending(l => l.StartedAt)
            .FirstOrDefaultAsync();

        // Status is derived rather than stored: a null CompletedAt reads as Running, otherwise any
        // ErrorCount above zero reads as Failed, so a finished run with ErrorCount 2 shows Failed
        // and one with 0 shows Succeeded.
        var logs = await _context.CatalogSyncLogs
            .AsNoTracking()
            .OrderByDescending(l => l.StartedAt)
            .Take(15)
            .Select(l => new
            {
                l.Id,
                l.StartedAt,
                l.CompletedAt,
                status = l.CompletedAt == null ? "Running" : l.ErrorCount > 0 ? "Failed" : "Succeeded",
                l.TotalPackages,
                l.NewPackages,
                l.UpdatedPackages,
                l.DeactivatedPackages,
                l.ErrorCount,
                l.TriggeredBy
            })
            .ToListAsync();

        // Counts only active rows, the same set List returns.
        var packageCount = await _context.PackageCatalog.CountAsync(p => p.IsActive);

        return Ok(new
        {
            lastSync = lastSync == null ? null : new
            {
                lastSync.Id,
                lastSync.StartedAt,
                lastSync.CompletedAt,
                status = lastSync.CompletedAt == null ? "Running" : lastSync.ErrorCount > 0 ? "Failed" : "Succeeded",
                lastSync.TotalPackages,
                lastSync.NewPackages,
                lastSync.UpdatedPackages,
                lastSync.DeactivatedPackages,
                lastSync.ErrorCount,
                lastSync.TriggeredBy
            },
            catalogPackageCount = packageCount,
            history = logs
        });
    }

    [HttpGet("{id}/detail")]
    public async Task<ActionResult> GetDetail(int id, CancellationToken cancellationToken)
    {
        var package = await _context.PackageCatalog
            .AsNoTracking()
            .Where(p => p.Id == id)
            .Select(p => new
            {
                p.Id, p.IntunePackageId, p.DisplayName, p.Manufacturer, p.Version,
                p.Category, p.Description, p.IsFeatured, p.MinimumOS, p.Notes,
                p.DefaultDetectionDisplayName, p.IsActive, p.HasIcon, p.IconContentType,
                p.LastSyncedAt, p.CreatedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (package == null) return NotFound();

        // Joined on the Intune ID; with no match metadata is null in the response, and with
        // several matches the first row the database returns is used.
        var catalogEntry = await _context.CatalogEntries
            .AsNoTracking()
            .Where(e => e.IntuneAppId == package.IntunePackageId)
            .Select(e => new { e.RecommendedMinimumDiskGB, e.SupportedArchitectures, e.RequiredOS, e.Displayname })
            .FirstOrDefaultAsync(cancellationToken);

        // A live Intune lookup on every detail request; when it returns null the intune section of
        // the response is null, and otherwise only the icon and featured flag are passed through.
        var intuneApp = await _intuneService.GetAppByIdAsync(package.IntunePackageId);
        
        object? intuneDetails = intuneApp == null ? null : new
        {
            intuneApp.IconBase64,
            intuneApp.IsFeatured
        };

        return Ok(new
        {
            internalData = package,
            metadata = catalogEntry,
            intune = intuneDetails
        });
    }

    [HttpGet("{id}/icon")]
    public async Task<IActionResult> GetIcon(int id, CancellationToken cancellationToken)
    {
        var package = await _context.PackageCatalog
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        if (package is null || package.Icon is null)
        {
            return NotFound();
        }

        // The sandboxing policy and nosniff stop the browser from running the stored bytes as a
        // document or guessing a different type. The type served is whatever the uploader sent, or
        // image/png when none was stored.
        Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; sandbox";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(package.Icon, package.IconContentType ?? "image/png");
    }

    [HttpPost("sync")]
    public async Task<ActionResult> TriggerSync(CancellationToken cancellationToken)
    {
        // Saving the log first gives it an Id and makes sync-status report this run as Running
        // until CompletedAt is set at the end.
        var log = new CatalogSyncLog
        {
            StartedAt = DateTime.UtcNow,
            TriggeredBy = "Manual",
            TotalPackages = 0,
            NewPackages = 0,
            UpdatedPackages = 0,
            DeactivatedPackages = 0
        };

        _context.CatalogSyncLogs.Add(log);
        await _context.SaveChangesAsync(cancellationToken);

        // Materialised once because the list is enumerated for the upsert and its Count is stored
        // in the log.
        var intuneApps = (await _intuneService.GetAllAppsAsync()).ToList();
        // This is keyed by IntunePackageId and holds deactivated rows too, so a package that
        // comes back is reactivated rather than added again. Two rows with the same ID make
        // ToDictionaryAsync throw.
        var existingPackages = await _context.PackageCatalog
            .ToDictionaryAsync(p => p.IntunePackageId, cancellationToken);

        // Collects every Intune ID returned by this run; any active row whose ID is missing from
        // it is treated as stale afterwards.
        var seenIds = new HashSet<string>();
        int newCount = 0, updatedCount = 0;

        foreach (var app in intuneApps)
        {
            seenIds.Add(app.Id);

            // A matched row, active or not, is reactivated and overwritten with Intune's fields,
            // including IsFeatured, which replaces any value set through UpdateMetadata; Category,
            // Notes, icon and deployment options are left alone.
            if (existingPackages.TryGetValue(app.Id, out var existing))
            {
                existing.IsActive = true;
                existing.DisplayName = app.DisplayName;
                existing.Manufacturer = app.Publisher;
                existing.Version = app.Version;
                existing.Description = app.Description;
                existing.IsFeatured = app.IsFeatured;
                existing.MinimumOS = app.MinimumOsVersion;
                existing.LastSyncedAt = DateTime.UtcNow;
                // Counted for every matched app, whether or not any field actually changed.
                updatedCount++;
            }
            else
            {
                // The new row is only tracked here and is inserted by the final SaveChangesAsync.
                _context.PackageCatalog.Add(new PackageCatalog
                {
                    IntunePackageId = app.Id,
                    DisplayName = app.DisplayName,
                    Manufacturer = app.Publisher,
                    Version = app.Version,
                    Description = app.Description,
                    IsFeatured = app.IsFeatured,
                    MinimumOS = app.MinimumOsVersion,
                    IsActive = true,
                    LastSyncedAt = DateTime.UtcNow
                });
                newCount++;
            }
        }

        // Only rows that are still active are counted. Example: active A, B, C and inactive D,
        // with Intune returning A, D, E, give 2 updated (A, D), 1 new (E), 2 deactivated (B, C)
        // and a total of 3.
        var stalePackages = existingPackages.Values
            .Where(p => p.IsActive && !seenIds.Contains(p.IntunePackageId))
            .ToList();
        foreach (var stale in stalePackages)
        {
            stale.IsActive = false;
        }

        log.TotalPackages = intuneApps.Count;
        log.NewPackages = newCount;
        log.UpdatedPackages = updatedCount;
        log.DeactivatedPackages = stalePackages.Count;
        log.CompletedAt = DateTime.UtcNow;

        // A single save commits all catalog changes together with the completed log.
        await _context.SaveChangesAsync(cancellationToken);

        return Ok(new
        {
            log.Id,
            log.StartedAt,
            log.CompletedAt,
            log.TotalPackages,
            log.NewPackages,
            log.UpdatedPackages,
            log.DeactivatedPackages
        });
    }

    [HttpPut("{id}/metadata")]
    public async Task<ActionResult> UpdateMetadata(int id, [FromBody] UpdatePackageMetadataRequest request)
    {
        // FindAsync returns a tracked row, so the assignments below persist on save. Each optional
        // text is trimmed and stored as null when nothing is left, so "  Tools " becomes "Tools"
        // and "   " clears the field. IsFeatured is always overwritten, and LastSyncedAt is
        // stamped with the edit time.
        var package = await _context.PackageCatalog.FindAsync(id);
        if (package == null) return NotFound();

        package.Category = request.Category?.Trim() is { Length: > 0 } c ? c : null;
        package.IsFeatured = request.IsFeatured;
        package.Notes = request.Notes?.Trim() is { Length: > 0 } n ? n : null;
        package.DefaultDetectionDisplayName =
            request.DefaultDetectionDisplayName?.Trim() is { Length: > 0 } d ? d : null;
        package.LastSyncedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        return Ok(new { package.Id, package.Category, package.IsFeatured, package.Notes,
            package.DefaultDetectionDisplayName, package.LastSyncedAt });
    }

    /// <summary>
    /// The request limit is the icon byte cap plus one MiB because the body carries base64 text
    /// inside JSON, which is larger than the decoded bytes; the decoded size is checked against the
    /// cap on its own below.
    /// </summary>
    [HttpPost("{id}/icon")]
    [RequestSizeLimit(HardeningOptions.MaxPackageIconUploadBytes + (1024 * 1024))]
    public async Task<IActionResult> UploadIcon(int id, [FromBody] UploadIconRequest request, CancellationToken cancellationToken)
    {
        var package = await _context.PackageCatalog.FindAsync(new object[] { id }, cancellationToken);
        if (package is null)
        {
            return NotFound();
        }

        // Null, empty or whitespace-only payloads are rejected before any decoding is attempted.
        if (string.IsNullOrWhiteSpace(request.IconBase64))
        {
            return BadRequest("An icon payload is required.");
        }

        byte[] iconBytes;
        try
        {
            iconBytes = Convert.FromBase64String(request.IconBase64);
        }
        catch (FormatException)
        {
            return BadRequest("The icon payload is not valid base64.");
        }

        if (iconBytes.Length == 0)
        {
            return BadRequest("An icon payload is required.");
        }

        // The cap applies to the decoded byte count, not to the length of the base64 text.
        if (iconBytes.Length > HardeningOptions.MaxPackageIconUploadBytes)
        {
            return BadRequest($"The icon payload exceeds the maximum size of {HardeningOptions.MaxPackageIconUploadBytes} bytes.");
        }

        package.Icon = iconBytes;
        package.IconContentType = request.ContentType;
        // The content type is stored exactly as sent and is later returned by GetIcon as the
        // response type.
        await _context.SaveChangesAsync(cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Needs ITLead on top of the class-wide Helpdesk policy.
    /// </summary>
    [HttpPut("{id}/deployment-options")]
    [Authorize(Policy = "ITLead")]
    public async Task<IActionResult> UpdateDeploymentOptions(
        int id,
        [FromBody] UpdateDeploymentOptionsRequest request,
        CancellationToken cancellationToken)
    {
        // Every option is overwritten from the request; nothing is merged with the stored values.
        var package = await _context.PackageCatalog.FindAsync(new object[] { id }, cancellationToken);
        if (package is null)
        {
            return NotFound();
        }

        package.InstallBehavior = request.InstallBehavior;
        package.DeviceRestartBehavior = request.DeviceRestartBehavior;
        package.EndUserNotification = request.EndUserNotification;
        package.AllowAvailableUninstall = request.AllowAvailableUninstall;
        package.RestartGracePeriodEnabled = request.RestartGracePeriodEnabled;
        package.RestartGracePeriodMinutes = request.RestartGracePeriodMinutes;
        package.RestartCountdownMinutes = request.RestartCountdownMinutes;
        package.AllowSnoozeRestart = request.AllowSnoozeRestart;
        package.SnoozeDurationMinutes = request.SnoozeDurationMinutes;

        await _context.SaveChangesAsync(cancellationToken);
        return Ok(package.ToResponse());
    }
}

/// <summary>
/// Null or blank text fields clear the stored value; an omitted IsFeatured binds as false.
/// </summary>
public record UpdatePackageMetadataRequest(
    string? Category,
    bool IsFeatured,
    string? Notes,
    string? DefaultDetectionDisplayName
);

public record UploadIconRequest(string IconBase64, string ContentType);

/// <summary>
/// Fields omitted from the JSON take these defaults: a grace period enabled at 1440 minutes (24
/// hours), a 15-minute countdown, and snooze enabled at 240 minutes (4 hours).
/// </summary>
public record UpdateDeploymentOptionsRequest(
    InstallBehavior InstallBehavior,
    DeviceRestartBehavior DeviceRestartBehavior,
    EndUserNotification EndUserNotification,
    bool AllowAvailableUninstall,
    bool RestartGracePeriodEnabled = true,
    int RestartGracePeriodMinutes = 1440,
    int RestartCountdownMinutes = 15,
    bool AllowSnoozeRestart = true,
    int SnoozeDurationMinutes = 240
);
