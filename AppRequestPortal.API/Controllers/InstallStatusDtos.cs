/*
 * Holds install progress as immutable data: a summary with one count per install state plus a list
 * of recent items, and an item record for one request's install details, with no behavior beyond
 * init-only properties.
 */
using AppRequestPortal.Core.Entities;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

public record InstallStatusSummaryDto
{
    public int PendingInstall { get; init; }
    public int Installing { get; init; }
    public int Installed { get; init; }
    public int InstallFailed { get; init; }
    /// <summary>
    /// Starts as an empty list, so it is non-null unless assigned null.
    /// </summary>
    public List<InstallStatusItemDto> RecentItems { get; init; } = new();
}

public record InstallStatusItemDto
{
    public string RequestId { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable yet defaulted to an empty string, so null appears only when a creator sets it
    /// explicitly.
    /// </summary>
    public string? UserEmail { get; init; } = string.Empty;
    public string? UserDisplayName { get; init; } = string.Empty;
    public string? DeviceName { get; init; }
    public string InstallStatus { get; init; } = string.Empty;
    public string? ErrorMessage { get; init; }
    public DateTime? LastChecked { get; init; }
    public DateTime RequestedDate { get; init; }
}
