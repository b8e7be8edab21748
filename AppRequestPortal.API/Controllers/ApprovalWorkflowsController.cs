/*
 * Exposes reading, creating, replacing and deleting the approval workflow of one app, keyed by the
 * appId route value. Reads are open to any authenticated caller; when no workflow is stored, the
 * read builds a Pooled default from portal settings. Each write first passes IsAdminAsync, which
 * takes the admin group from portal settings or else configuration and asks the directory service
 * whether the caller's object id is in it. Writes build stages through AddStagesToWorkflow, and
 * every response that carries a stored workflow goes through MapToDto.
 */
using System.Security.Claims;
using AppRequestPortal.API.DTOs;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Controller for managing approval workflows for apps.
/// </summary>
[ApiController]
[Route("api/apps/{appId}/approval-workflow")]
[Authorize]
public class ApprovalWorkflowsController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly IAzureADService _azureADService;
    private readonly IPortalSettingsService _settingsService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ApprovalWorkflowsController> _logger;

    public ApprovalWorkflowsController(
        AppDbContext context,
        IAzureADService azureADService,
        IPortalSettingsService settingsService,
        IConfiguration configuration,
        ILogger<ApprovalWorkflowsController> logger)
    {
        _context = context;
        _azureADService = azureADService;
        _settingsService = settingsService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Tries the short "oid" claim, then its long URI form, then NameIdentifier; the first non-null
    /// value wins, and null comes back when none is present.
    /// </summary>
    private string? GetUserId()
    {
        return User.FindFirstValue("oid") ??
               User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ??
               User.FindFirstValue(ClaimTypes.NameIdentifier);
    }

    /// <summary>
    /// Checks if the current user is an admin (member of admin group).
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        // The group id from portal settings takes precedence; the configuration key is read only
        // when that value is null or empty.
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;

        if (string.IsNullOrEmpty(adminGroupId))
        {
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }

        // With no group from either source, every write endpoint answers 403.
        if (string.IsNullOrEmpty(adminGroupId))
        {
            _logger.LogWarning("No admin group is configured; approval workflow changes are not permitted");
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
    /// Gets the approval workflow for an app.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetWorkflow(string appId)
    {
        // The filtered Include sorts stages as they load, and conditions are loaded too so
        // MapToDto can map them; the first workflow matching the app id is used.
        var workflow = await _context.ApprovalWorkflows
            .Include(w => w.Stages.OrderBy(s => s.StageOrder))
            .ThenInclude(s => s.Conditions)
            .FirstOrDefaultAsync(w => w.AppId == appId);

        // Nothing is saved here: the default has no Id, the Pooled type, no stages and
        // RequireManagerApproval copied from settings.
        if (workflow == null)
        {
            var settings = await _settingsService.GetSettingsAsync();
            return Ok(new ApprovalWorkflowDto
            {
                AppId = appId,
                RequireManagerApproval = settings.RequireManagerApproval,
                WorkflowType = "Pooled",
                Stages = new List<ApprovalStageDto>()
            });
        }

        return Ok(MapToDto(workflow));
    }

    /// <summary>
    /// Creates or updates an approval workflow for an app.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateWorkflow(string appId, [FromBody] CreateApprovalWorkflowRequest request)
    {
        var isAdmin = await IsAdminAsync();
        if (!isAdmin)
        {
            return StatusCode(403, new { message = "You do not have permission to create approval workflows. Admin access is required." });
        }

        // The order of checks matters: a non-admin gets 403 even for an unknown app, and a missing
        // app is reported before any conflict or bad workflow type.
        var app = await _context.Apps.FindAsync(appId);
        if (app == null)
        {
            return NotFound(new { message = "App not found" });
        }

        var existingWorkflow = await _context.ApprovalWorkflows
            .FirstOrDefaultAsync(w => w.AppId == appId);

        if (existingWorkflow != null)
        {
            return Conflict(new { message = "Workflow already exists for this app. Use PUT to update." });
        }

        // The parse ignores case, so "linear" and "POOLED" are both accepted.
        if (!Enum.TryParse<ApprovalWorkflowType>(request.WorkflowType, true, out var workflowType))
        {
            return BadRequest(new { message = "Invalid workflow type. Must be 'Linear' or 'Pooled'." });
        }

        var workflow = new ApprovalWorkflow
        {
            AppId = appId,
            RequireManagerApproval = request.RequireManagerApproval,
            WorkflowType = workflowType,
            CreatedDate = DateTime.UtcNow
        };

        // Stages hang off the workflow before Add, so the single SaveChangesAsync inserts the
        // workflow, its stages and their conditions together.
        AddStagesToWorkflow(workflow, request.Stages, workflowType);
        _context.ApprovalWorkflows.Add(workflow);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Created approval workflow for app {AppId}", appId);

        // CreatedAtAction points the Location header at GetWorkflow for the same appId.
        return CreatedAtAction(nameof(GetWorkflow), new { appId }, MapToDto(workflow));
    }

    /// <summary>
    /// Updates an approval workflow for an app.
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> UpdateWorkflow(string appId, [FromBody] UpdateApprovalWorkflowRequest request)
    {
        var isAdmin = await IsAdminAsync();
        if (!isAdmin)
        {
            return StatusCode(403, new { message = "You do not have permission to update approval workflows. Admin access is required." });
        }

        // Stages and conditions are loaded, unordered, because they are removed below.
        var workflow = await _context.ApprovalWorkflows
            .Include(w => w.Stages)
            .ThenInclude(s => s.Conditions)
            .FirstOrDefaultAsync(w => w.AppId == appId);

        if (workflow == null)
        {
            // With no stored workflow, PUT acts as an upsert: CreateWorkflow repeats the admin
            // check and validation and answers 201, 404 or 400 as it would for a POST.
            return await CreateWorkflow(appId, new CreateApprovalWorkflowRequest
            {
                RequireManagerApproval = request.RequireManagerApproval,
                WorkflowType = request.WorkflowType,
                Stages = request.Stages
            });
        }

        // This check runs only for an existing workflow; with none stored, an invalid type comes
        // back from CreateWorkflow's own check.
        if (!Enum.TryParse<ApprovalWorkflowType>(request.WorkflowType, true, out var workflowType))
        {
            return BadRequest(new { message = "Invalid workflow type. Must be 'Linear' or 'Pooled'." });
        }

        workflow.RequireManagerApproval = request.RequireManagerApproval;
        workflow.WorkflowType = workflowType;
        workflow.ModifiedDate = DateTime.UtcNow;
        // The email claim is preferred, then preferred_username; ModifiedBy stays null when
        // neither is present.
        workflow.ModifiedBy = User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("preferred_username");

        // Remove existing conditions and stages
        foreach (var existingStage in workflow.Stages)
        {
            // Stages are replaced whole rather than merged: conditions are marked for removal
            // first, then the stages, so stage and condition ids change on every update.
            if (existingStage.Conditions.Any())
            {
                _context.Set<WorkflowCondition>().RemoveRange(existingStage.Conditions);
            }
        }
        _context.ApprovalStages.RemoveRange(workflow.Stages);
        // Clearing the collection makes AddStagesToWorkflow start from empty, so StageOrder
        // restarts at 1.
        workflow.Stages.Clear();

        // Add new stages
        AddStagesToWorkflow(workflow, request.Stages, workflowType);
        // One SaveChangesAsync applies the removals, the new stages and the changed workflow
        // fields together.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated approval workflow for app {AppId}", appId);

        return Ok(MapToDto(workflow));
    }

    /// <summary>
    /// Deletes an approval workflow for an app.
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> DeleteWorkflow(string appId)
    {
        var isAdmin = await IsAdminAsync();
        if (!isAdmin)
        {
            return StatusCode(403, new { message = "You do not have permission to delete approval workflows. Admin access is required." });
        }

        // Stages are not loaded here; only the workflow entity is marked for removal through the
        // context.
        var workflow = await _context.ApprovalWorkflows
            .FirstOrDefaultAsync(w => w.AppId == appId);

        if (workflow == null)
        {
            return NotFound(new { message = "Workflow not found" });
        }

        _context.ApprovalWorkflows.Remove(workflow);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Deleted approval workflow for app {AppId}", appId);

        return NoContent();
    }

    /// <summary>
    /// StageOrder comes from list position alone: three stages get 1, 2 and 3, whatever StageOrder
    /// values the request carried.
    /// </summary>
    private void AddStagesToWorkflow(ApprovalWorkflow workflow, List<ApprovalStageDto> stages, ApprovalWorkflowType workflowType)
    {
        for (var i = 0; i < stages.Count; i++)
        {
            var stageDto = stages[i];

            var stage = new ApprovalStage
            {
                WorkflowId = workflow.Id,
                StageOrder = i + 1,
                CreatedDate = DateTime.UtcNow,
                HasConditions = stageDto.HasConditions,
                ConditionDescription = stageDto.ConditionDescription
            };

            // Only the approver fields that match the workflow type are kept; a group id sent on a
            // Linear stage, or a user id on a Pooled stage, is dropped.
            if (workflowType == ApprovalWorkflowType.Linear)
            {
                stage.ApproverUserId = stageDto.ApproverUserId;
                stage.ApproverEmail = stageDto.ApproverEmail;
                stage.ApproverDisplayName = stageDto.ApproverDisplayName;
            }
            else
            {
                stage.ApproverGroupId = stageDto.ApproverGroupId;
                stage.ApproverGroupName = stageDto.ApproverGroupName;
            }

            // Conditions are kept only when HasConditions is true; a list sent with HasConditions
            // false is ignored, and HasConditions true with a null list gives a stage with no
            // conditions.
            if (stageDto.HasConditions && stageDto.Conditions != null)
            {
                foreach (var conditionDto in stageDto.Conditions)
                {
                    // Unparseable values never reject the request: the type falls back to the
                    // enum's default value, the operator to Equals and the logical operator to
                    // And, so an operator such as "gt" that fails to parse is stored as Equals.
                    if (!Enum.TryParse<ConditionType>(conditionDto.Type, true, out var conditionType))
                    {
                        conditionType = default;
                    }

                    if (!Enum.TryParse<ConditionOperator>(conditionDto.Operator, true, out var conditionOperator))
                    {
                        conditionOperator = ConditionOperator.Equals;
                    }

                    if (!Enum.TryParse<LogicalOperator>(conditionDto.LogicalOperator, true, out var logicalOperator))
                    {
                        logicalOperator = LogicalOperator.And;
                    }

                    var condition = new WorkflowCondition
                    {
                        StageId = stage.Id,
                        Type = conditionType,
                        Operator = conditionOperator,
                        Value = conditionDto.Value,
                        Value2 = conditionDto.Value2,
                        LogicalOperator = logicalOperator
                    };

                    // The condition is attached through the stage's navigation collection, so it
                    // is saved along with the stage.
                    stage.Conditions.Add(condition);
                }
            }

            workflow.Stages.Add(stage);
        }
    }

    /// <summary>
    /// Enums become their names through ToString, and stages are sorted here as well, because
    /// UpdateWorkflow loads them unordered and new stages are appended in list order.
    /// </summary>
    private static ApprovalWorkflowDto MapToDto(ApprovalWorkflow workflow)
    {
        return new ApprovalWorkflowDto
        {
            Id = workflow.Id,
            AppId = workflow.AppId,
            RequireManagerApproval = workflow.RequireManagerApproval,
            WorkflowType = workflow.WorkflowType.ToString(),
            Stages = workflow.Stages
                .OrderBy(s => s.StageOrder)
                .Select(s => new ApprovalStageDto
                {
                    Id = s.Id,
                    StageOrder = s.StageOrder,
                    ApproverUserId = s.ApproverUserId,
                    ApproverEmail = s.ApproverEmail,
                    ApproverDisplayName = s.ApproverDisplayName,
                    ApproverGroupId = s.ApproverGroupId,
                    ApproverGroupName = s.ApproverGroupName,
                    HasConditions = s.HasConditions,
                    ConditionDescription = s.ConditionDescription,
                    Conditions = s.Conditions?.Select(c => new WorkflowConditionDto
                    {
                        Id = c.Id,
                        Type = c.Type.ToString(),
                        Operator = c.Operator.ToString(),
                        Value = c.Value,
                        Value2 = c.Value2,
                        LogicalOperator = c.LogicalOperator.ToString()
                    }).ToList()
                }).ToList()
        };
    }
}
