/*
 * Runs the approval workflow for app requests. InitializeWorkflowAsync builds an ordered list of
 * pending RequestApproval rows: an optional manager stage, then each configured stage whose
 * conditions hold, or else one default pooled stage. It saves them and notifies the first
 * approvers. ProcessApprovalAsync treats the pending row with the lowest StageOrder as the current
 * stage and checks the caller through CanUserApproveStageAsync. It records the decision, then
 * rejects the request, advances to the next stage, or finalizes by adding the user or device to
 * the app's target group. The read methods find the current stage by the same
 * lowest-pending-StageOrder rule. Each path that changes data calls SaveChangesAsync on the shared
 * context before any notification is sent.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Handles multi-stage approval workflows
/// </summary>
public class ApprovalService : IApprovalService
{
    /// <summary>
    /// Every method reads and writes through this one context, so changes made by one step are
    /// tracked until the next SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly IAzureADService _azureADService;
    private readonly INotificationService _notificationService;
    private readonly ITeamsNotificationService _teamsNotificationService;
    private readonly IConditionEvaluator _conditionEvaluator;
    private readonly ILogger<ApprovalService> _logger;

    public ApprovalService(
        AppDbContext dbContext,
        IAzureADService azureADService,
        INotificationService notificationService,
        ITeamsNotificationService teamsNotificationService,
        IConditionEvaluator conditionEvaluator,
        ILogger<ApprovalService> logger)
    {
        _conditionEvaluator = conditionEvaluator;
        _dbContext = dbContext;
        _azureADService = azureADService;
        _notificationService = notificationService;
        _teamsNotificationService = teamsNotificationService;
        _logger = logger;
    }

    /// <summary>
    /// Initialize the approval workflow for a new request
    /// </summary>
    public async Task InitializeWorkflowAsync(AppRequest request)
    {
        // Get the app with its workflow
        var app = await _dbContext.Apps
            .Include(a => a.ApprovalWorkflow)
                .ThenInclude(w => w!.Stages)
                .ThenInclude(s => s.Conditions)
            .FirstOrDefaultAsync(a => a.Id == request.AppId);

        // Thrown before the action token is set and before any approval rows exist, so a missing
        // app leaves the request unchanged here.
        if (app == null)
        {
            throw new InvalidOperationException($"App not found: {request.AppId}");
        }

        // Generate action token for the request
        request.ActionToken = Guid.NewGuid().ToString();

        // Rows are collected in memory and only handed to the context after all stages have been
        // decided.
        var approvals = new List<RequestApproval>();
        // A running counter keeps StageOrder contiguous from 0, and skipped stages leave no gap.
        // Example: with a manager stage and three configured stages where the second is skipped,
        // the rows get orders 0 (manager), 1 (first) and 2 (third).
        var stageOrder = 0;

        // Check if manager approval is required (app-level setting)
        if (app.ApprovalWorkflow?.RequireManagerApproval == true)
        {
            // The result is stored as ExpectedApproverUserId, which CanUserApproveStageAsync
            // compares with the caller's id for Manager stages.
            var managerId = await _azureADService.GetUserManagerAsync(request.UserId);
            
            approvals.Add(new RequestApproval
            {
                RequestId = request.Id,
                StageOrder = stageOrder++,
                StageType = ApprovalStageType.Manager,
                Status = ApprovalStatus.Pending,
                ExpectedApproverUserId = managerId,
                CreatedDate = DateTime.UtcNow
            });
        }

        // Add configured workflow stages
        if (app.ApprovalWorkflow?.Stages != null)
        {
            // Requester details are fetched lazily, only when the first conditional stage is
            // reached. The ??= below then reuses them for later stages, so the directory is called
            // at most once.
            RequesterInfo? requesterInfo = null;
            // Configured StageOrder only sets the sequence here. The stored StageOrder comes from
            // the running counter instead.
            foreach (var stage in app.ApprovalWorkflow.Stages.OrderBy(s => s.StageOrder))
            {
                // A stage whose conditions do not hold for this app and requester is skipped.
                if (stage.HasConditions)
                {
                    // Only Department is filled in. If the user lookup returns null, Department
                    // stays null for the condition check.
                    requesterInfo ??= new RequesterInfo
                    {
                        Department = (await _azureADService.GetUserDetailsAsync(request.UserId))?.Department
                    };
                    if (!await _conditionEvaluator.IsStageRequiredAsync(stage, app, requesterInfo))
                    {
                        continue;
                    }
                }

                // The type comes from the workflow, not the stage, so every configured stage in
                // one workflow shares it. Any WorkflowType other than Linear yields Pooled.
                var stageType = app.ApprovalWorkflow.WorkflowType == ApprovalWorkflowType.Linear
                    ? ApprovalStageType.Linear
                    : ApprovalStageType.Pooled;

                approvals.Add(new RequestApproval
                {
                    RequestId = request.Id,
                    StageOrder = stageOrder++,
                    StageType = stageType,
                    Status = ApprovalStatus.Pending,
                    ExpectedApproverUserId = stage.ApproverUserId,
                    ExpectedApproverEmail = stage.ApproverEmail,
                    GroupId = stage.ApproverGroupId,
                    GroupName = stage.ApproverGroupName,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }

        // If no approvals configured but app requires approval, add default pooled stage
        if (approvals.Count == 0 && app.RequiresApproval)
        {
            // This default stage has no GroupId, so CanUserApproveStageAsync lets any user approve
            // it. If the app does not require approval and no stage was added, no rows are created
            // at all.
            approvals.Add(new RequestApproval
            {
                RequestId = request.Id,
                StageOrder = 0,
                StageType = ApprovalStageType.Pooled,
                Status = ApprovalStatus.Pending,
                CreatedDate = DateTime.UtcNow
            });
        }

        _dbContext.RequestApprovals.AddRange(approvals);
        // Set to 0 even when no rows were created.
        request.CurrentApprovalStage = 0;

        // Saved before notifying because GetPendingApprovalInfoAsync queries the context for the
        // request's approvals and must see the new rows.
        await _dbContext.SaveChangesAsync();

        // Send notifications to first approvers
        await SendApprovalNotificationsAsync(request);
    }

    /// <summary>
    /// Process an approval decision
    /// </summary>
    public async Task<ApprovalResult> ProcessApprovalAsync(
        string requestId,
        string approverId,
        string approverEmail,
        string approverName,
        bool approved,
        string? comments = null)
    {
        // App and ApprovalWorkflow are loaded because the final-approval path reads app fields.
        // Approvals are loaded for stage selection.
        var request = await _dbContext.AppRequests
            .Include(r => r.App)
                .ThenInclude(a => a.ApprovalWorkflow)
            .Include(r => r.Approvals)
            .FirstOrDefaultAsync(r => r.Id == requestId);

        if (request == null)
        {
            return new ApprovalResult { Success = false, Message = "Request not found" };
        }

        // Stops any decision on a request that is already rejected, approved, completed or failed.
        if (request.Status != RequestStatus.Pending)
        {
            return new ApprovalResult { Success = false, Message = "Request is not pending approval" };
        }

        // Get current stage
        var currentApproval = request.Approvals
            .Where(a => a.Status == ApprovalStatus.Pending)
            .OrderBy(a => a.StageOrder)
            .FirstOrDefault();

        // Null when every row is already decided or the request has no approval rows.
        if (currentApproval == null)
        {
            return new ApprovalResult { Success = false, Message = "No pending approval found" };
        }

        // Check if user can approve this stage
        if (!await CanUserApproveStageAsync(currentApproval, approverId))
        {
            return new ApprovalResult { Success = false, Message = "You are not authorized to approve this request" };
        }

        // Record the decision
        currentApproval.Status = approved ? ApprovalStatus.Approved : ApprovalStatus.Rejected;
        // The approver fields are written for both approval and rejection.
        currentApproval.ApprovedByUserId = approverId;
        currentApproval.ApprovedByEmail = approverEmail;
        currentApproval.ApprovedByDisplayName = approverName;
        currentApproval.DecisionDate = DateTime.UtcNow;
        currentApproval.Comments = comments;

        // On rejection, later stages stay Pending. The request status leaves Pending, though, so
        // this method and CanUserApproveAsync refuse any further decision.
        if (!approved)
        {
            // Rejection - end workflow
            request.Status = RequestStatus.Rejected;
            request.RejectedReason = comments;
            request.ReviewedDate = DateTime.UtcNow;
            // ?? falls through only on null, so an empty approverName is kept as is.
            request.ReviewedBy = approverName ?? approverEmail ?? approverId;
            request.ReviewerEmail = approverEmail;
            request.ReviewComments = comments;

            // Saved before sending, so the notifications see the final rejected state.
            await _dbContext.SaveChangesAsync();
            
            // Send notifications to requester
            await _notificationService.SendRequestRejectedNotificationAsync(request);
            await _teamsNotificationService.SendRequestRejectedAsync(request);
            
            return new ApprovalResult 
            { 
                Success = true, 
                Message = "Request rejected",
                WorkflowComplete = true,
                NewStatus = RequestStatus.Rejected
            };
        }

        // Check if more stages remain
        var nextStage = request.Approvals
            .Where(a => a.Status == ApprovalStatus.Pending && a.StageOrder > currentApproval.StageOrder)
            .OrderBy(a => a.StageOrder)
            .FirstOrDefault();

        // Since currentApproval was the lowest pending row, this picks the stage right after it.
        // Example: with orders 0, 1 and 2, approving 0 makes nextStage the row with order 1.
        if (nextStage != null)
        {
            // More stages - update current stage and notify next approvers
            request.CurrentApprovalStage = nextStage.StageOrder;
            // CurrentApprovalStage mirrors the next row's order for display. Stage selection
            // itself always recomputes from pending rows.
            await _dbContext.SaveChangesAsync();
            
            // Runs after the save, so the notification resolves approvers of the newly current
            // stage.
            await SendApprovalNotificationsAsync(request);
            
            return new ApprovalResult 
            { 
                Success = true, 
                Message = "Approval recorded. Request moved to next stage.",
                WorkflowComplete = false,
                NewStatus = RequestStatus.Pending
            };
        }

        // All stages approved - approve the request
        request.Status = RequestStatus.Approved;
        request.ReviewedDate = DateTime.UtcNow;
        request.ReviewedBy = approverName ?? approverEmail ?? approverId;
        request.ReviewerEmail = approverEmail;

        // Add user (or device) to assignment group
        var app = request.App;
        // A request made on behalf of someone targets that person, not the submitter.
        var targetUserId = request.RequestedOnBehalfOfUserId ?? request.UserId;

        // With no target group, the request is marked Completed without any directory change.
        if (!string.IsNullOrEmpty(app.TargetGroupId))
        {
            bool success;
            // The device path runs only for Device assignment with a DeviceId. A Device app
            // without a DeviceId falls through to adding the user.
            if (app.AssignmentType == AssignmentType.Device && !string.IsNullOrEmpty(request.DeviceId))
            {
                success = await _azureADService.AddDeviceToGroupAsync(request.DeviceId, app.TargetGroupId);
            }
            else
            {
                success = await _azureADService.AddUserToGroupAsync(targetUserId, app.TargetGroupId);
            }
            
            if (success)
            {
                request.Status = RequestStatus.Completed;
                request.CompletedDate = DateTime.UtcNow;

                // PendingInstall is set only for a non-empty IntuneAppId without the "winget-"
                // prefix. In every other case InstallStatus keeps its previous value.
                if (!string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
                {
                    request.InstallStatus = InstallStatus.PendingInstall;
                }

                _logger.LogInformation(
                    "Added {Type} to group {GroupId} for request {RequestId}",
                    app.AssignmentType == AssignmentType.Device ? "device" : "user", app.TargetGroupId, requestId);
            }
            else
            {
                // A failed group add ends as Failed, not Rejected. CompletedDate is left unset.
                request.Status = RequestStatus.Failed;
                request.InstallStatus = InstallStatus.InstallFailed;
                request.InstallStatusErrorMessage = "Failed to add to target group";
                _logger.LogError("Failed to add to group for request {RequestId}", requestId);
            }
        }
        else
        {
            request.Status = RequestStatus.Completed;
            request.CompletedDate = DateTime.UtcNow;
            
            if (!string.IsNullOrEmpty(app.IntuneAppId) && !app.IntuneAppId.StartsWith("winget-"))
            {
                request.InstallStatus = InstallStatus.PendingInstall;
            }
        }

        await _dbContext.SaveChangesAsync();

        // Send notifications
        await _notificationService.SendRequestApprovedNotificationAsync(request);
        await _teamsNotificationService.SendRequestApprovedAsync(request);

        // Approved was overwritten above in every branch, so NewStatus is either Completed or
        // Failed.
        return new ApprovalResult 
        { 
            Success = true, 
            Message = "Request fully approved and processed",
            WorkflowComplete = true,
            NewStatus = request.Status
        };
    }

    /// <summary>
    /// Get pending approval info for a request
    /// </summary>
    public async Task<PendingApprovalInfo?> GetPendingApprovalInfoAsync(string requestId)
    {
        var request = await _dbContext.AppRequests
            .Include(r => r.Approvals)
            .FirstOrDefaultAsync(r => r.Id == requestId);

        // Unlike CanUserApproveAsync, this does not check the request's status. It only looks at
        // pending approval rows.
        if (request == null) return null;

        var currentApproval = request.Approvals
            .Where(a => a.Status == ApprovalStatus.Pending)
            .OrderBy(a => a.StageOrder)
            .FirstOrDefault();

        if (currentApproval == null) return null;

        var info = new PendingApprovalInfo
        {
            CurrentStage = currentApproval.StageOrder,
            IsManagerApprovalStage = currentApproval.StageType == ApprovalStageType.Manager
        };

        // A Manager stage lists its approver only when an id exists. A Linear stage always adds
        // one entry, even if both id and email are null.
        if (currentApproval.StageType == ApprovalStageType.Manager)
        {
            if (!string.IsNullOrEmpty(currentApproval.ExpectedApproverUserId))
            {
                info.Approvers.Add(new ApproverInfo
                {
                    UserId = currentApproval.ExpectedApproverUserId,
                    IsPooled = false
                });
            }
        }
        else if (currentApproval.StageType == ApprovalStageType.Linear)
        {
            info.Approvers.Add(new ApproverInfo
            {
                UserId = currentApproval.ExpectedApproverUserId,
                Email = currentApproval.ExpectedApproverEmail,
                IsPooled = false
            });
        }
        else // Pooled
        {
            // A pooled entry carries only the group. SendApprovalNotificationsAsync expands it to
            // member emails.
            info.Approvers.Add(new ApproverInfo
            {
                GroupId = currentApproval.GroupId,
                GroupName = currentApproval.GroupName,
                IsPooled = true
            });
        }

        return info;
    }

    /// <summary>
    /// Check if a user can approve a request
    /// </summary>
    public async Task<bool> CanUserApproveAsync(string requestId, string userId)
    {
        var request = await _dbContext.AppRequests
            .Include(r => r.Approvals)
            .FirstOrDefaultAsync(r => r.Id == requestId);

        // A request that is not Pending can never be approved, whatever its rows say.
        if (request == null || request.Status != RequestStatus.Pending)
            return false;

        var currentApproval = request.Approvals
            .Where(a => a.Status == ApprovalStatus.Pending)
            .OrderBy(a => a.StageOrder)
            .FirstOrDefault();

        if (currentApproval == null)
            return false;

        return await CanUserApproveStageAsync(currentApproval, userId);
    }

    /// <summary>
    /// Get requests pending approval by a specific user
    /// </summary>
    public async Task<IEnumerable<AppRequest>> GetRequestsPendingApprovalByUserAsync(string userId)
    {
        // All pending requests are loaded. Each one is then re-queried by id inside
        // CanUserApproveAsync, so the database is queried once more per request, and pooled stages
        // may also call the directory.
        var pendingRequests = await _dbContext.AppRequests
            .Include(r => r.App)
            .Include(r => r.Approvals)
            .Where(r => r.Status == RequestStatus.Pending)
            .ToListAsync();

        var userRequests = new List<AppRequest>();

        foreach (var request in pendingRequests)
        {
            if (await CanUserApproveAsync(request.Id, userId))
            {
                userRequests.Add(request);
            }
        }

        return userRequests;
    }

    #region Private Methods

    /// <summary>
    /// Decides eligibility for one given stage row and does not check the request's status. Callers
    /// select the row and check status first.
    /// </summary>
    private async Task<bool> CanUserApproveStageAsync(RequestApproval approval, string userId)
    {
        switch (approval.StageType)
        {
            case ApprovalStageType.Manager:
                // Manager and Linear stages both require exact, case-sensitive string equality
                // with the expected approver id.
                return approval.ExpectedApproverUserId == userId;

            case ApprovalStageType.Linear:
                return approval.ExpectedApproverUserId == userId;

            case ApprovalStageType.Pooled:
                // An empty GroupId, as on the default pooled stage, lets any user approve.
                if (string.IsNullOrEmpty(approval.GroupId))
                    return true; // No group restriction

                return await _azureADService.IsUserInGroupAsync(userId, approval.GroupId);

            default:
                // Unknown stage types deny approval.
                return false;
        }
    }

    /// <summary>
    /// Collects email addresses for the current stage from each approver entry. An explicit email
    /// is used first; otherwise a pooled group is expanded to its members, and otherwise a user id
    /// is resolved to an email.
    /// </summary>
    private async Task SendApprovalNotificationsAsync(AppRequest request)
    {
        var pendingInfo = await GetPendingApprovalInfoAsync(request.Id);
        // Returns quietly when the request has no pending stage, as after a rejection or when no
        // rows were created.
        if (pendingInfo == null) return;

        // Collect approver emails
        var approverEmails = new List<string>();
        foreach (var approver in pendingInfo.Approvers)
        {
            if (!string.IsNullOrEmpty(approver.Email))
            {
                approverEmails.Add(approver.Email);
            }
            else if (approver.IsPooled && !string.IsNullOrEmpty(approver.GroupId))
            {
                // Get group members' emails
                try
                {
                    // Lookup failures are logged and skipped, so one unresolved group or user does
                    // not stop notifications to the others.
                    var members = await _azureADService.GetGroupMembersAsync(approver.GroupId);
                    foreach (var member in members)
                    {
                        if (!string.IsNullOrEmpty(member.Email))
                        {
                            approverEmails.Add(member.Email);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to resolve group members for group {GroupId}", approver.GroupId);
                }
            }
            else if (!string.IsNullOrEmpty(approver.UserId))
            {
                // Resolve user ID to email
                try
                {
                    // Entries whose user has no email add nothing and produce no warning.
                    var user = await _azureADService.GetUserDetailsAsync(approver.UserId);
                    if (user != null && !string.IsNullOrEmpty(user.Email))
                    {
                        approverEmails.Add(user.Email);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to resolve email for user {UserId}", approver.UserId);
                }
            }
        }

        // Send email notifications
        if (approverEmails.Any())
        {
            // Email goes out only when at least one address was resolved. Teams below is always
            // called with the unresolved approver list.
            await _notificationService.SendApprovalRequiredNotificationAsync(request, approverEmails);
        }

        // Send Teams notifications
        await _teamsNotificationService.SendApprovalRequiredAsync(request, pendingInfo.Approvers);
    }

    #endregion
}
