/*
 * Declares immutable request records that carry new values for an app's settings, either one
 * setting per record or many optional settings in one record.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Infrastructure.Services;
using AppRequestPortal.API.Constants;
using AppRequestPortal.Core.Models;

namespace AppRequestPortal.API.Controllers
{
    /// <summary>
    /// DeleteDeployment has a default of false, so a caller who sets only IsVisible gets false for
    /// it.
    /// </summary>
    public record UpdateVisibilityRequest(bool IsVisible, bool DeleteDeployment = false);

    /// <summary>
    /// Cost is nullable, so null stays a separate value from zero.
    /// </summary>
    public record UpdateCostRequest(decimal? Cost);

    public record UpdateAssignmentTypeRequest(AssignmentType AssignmentType);

    public record UpdateTargetGroupRequest(string TargetGroupId, string TargetGroupName);

    /// <summary>
    /// Every parameter defaults to null, so a caller can fill in any subset, and each unset field
    /// stays null rather than false, zero or empty.
    /// </summary>
    public record UpdateAppRequest(
        bool? IsVisible = null,
        decimal? Cost = null,
        AssignmentType? AssignmentType = null,
        string? TargetGroupId = null,
        string? TargetGroupName = null,
        bool? RequiresApproval = null,
        InstallBehavior? InstallBehavior = null,
        DeviceRestartBehavior? DeviceRestartBehavior = null,
        EndUserNotification? EndUserNotification = null,
        bool? AllowAvailableUninstall = null,
        string? FilterId = null,
        string? FilterName = null,
        AssignmentFilterType? FilterType = null,
        string? Category = null,
        bool? RequiresAcknowledgment = null,
        string? AcknowledgmentText = null,
        bool? IsFeatured = null,
        string? AutoDeployOverride = null
    );
}
