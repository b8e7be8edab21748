using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Service for evaluating workflow stage conditions
/// </summary>
public interface IConditionEvaluator
{
    /// <summary>
    /// Evaluates whether a stage should be executed based on its conditions
    /// </summary>
    /// <param name="stage">The stage to evaluate</param>
    /// <param name="app">The app being requested</param>
    /// <param name="requesterInfo">Information about the requester</param>
    /// <returns>True if the stage should be executed</returns>
    Task<bool> IsStageRequiredAsync(
        ApprovalStage stage,
        App app,
        RequesterInfo? requesterInfo = null);

    /// <summary>
    /// Evaluates a single condition
    /// </summary>
    bool EvaluateCondition(WorkflowCondition condition, App app, RequesterInfo? requesterInfo = null);
}
