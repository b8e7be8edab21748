/*
 * Decides whether an approval stage applies to an app request. IsStageRequiredAsync sorts the
 * stage's conditions by Id and folds them left to right, and each later condition's
 * LogicalOperator joins it to the running result. EvaluateCondition sends each condition by type
 * either to a numeric cost comparison or to shared case-insensitive string comparisons on
 * category, platform, publisher or requester department. Unparseable values, missing requester
 * data, unknown types and exceptions all count as satisfied.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

public class ConditionEvaluator : IConditionEvaluator
{
    private readonly ILogger<ConditionEvaluator> _logger;

    public ConditionEvaluator(ILogger<ConditionEvaluator> logger)
    {
        _logger = logger;
    }

    public async Task<bool> IsStageRequiredAsync(ApprovalStage stage, App app, RequesterInfo? requesterInfo = null)
    {
        // A stage with the flag off, a null list or an empty list is required whatever its
        // conditions say.
        if (!stage.HasConditions || stage.Conditions == null || !stage.Conditions.Any())
        {
            return true; // No conditions means stage is always required
        }

        // Sort conditions by ID to ensure we respect the chain (AND, OR, AND...)
        var sortedConditions = stage.Conditions.OrderBy(c => c.Id).ToList();

        if (!sortedConditions.Any())
        {
            return true;
        }

        // The first condition only seeds the result, so its LogicalOperator is never read.
        var result = EvaluateCondition(sortedConditions[0], app, requesterInfo);

        // Operators fold strictly left to right with no precedence: results true, then false
        // (And), then true (Or) give (true && false) || true = true.
        for (int i = 1; i < sortedConditions.Count; i++)
        {
            var condition = sortedConditions[i];
            var evaluationResult = EvaluateCondition(condition, app, requesterInfo);

            // A LogicalOperator other than And or Or leaves the running result unchanged, so that
            // condition has no effect.
            switch (condition.LogicalOperator)
            {
                case LogicalOperator.And:
                    result = result && evaluationResult;
                    break;
                case LogicalOperator.Or:
                    result = result || evaluationResult;
                    break;
            }
        }

        _logger.LogDebug("Stage {StageId} condition evaluation result: {Result} for app {AppId}",
            stage.Id, result, app.Id);

        // All the work above is synchronous; Task.FromResult only wraps the result to fit the
        // async signature.
        return await Task.FromResult(result);
    }

    public bool EvaluateCondition(WorkflowCondition condition, App app, RequesterInfo? requesterInfo = null)
    {
        try
        {
            return condition.Type switch
            {
                ConditionType.Always => true,
                ConditionType.Never => false,
                ConditionType.CostThreshold => EvaluateCostCondition(condition, app),
                ConditionType.CategoryMatch => EvaluateCategoryCondition(condition, app),
                ConditionType.PlatformMatch => EvaluatePlatformCondition(condition, app),
                ConditionType.PublisherMatch => EvaluatePublisherCondition(condition, app),
                ConditionType.RequesterDepartment => EvaluateDepartmentCondition(condition, requesterInfo),
                _ => true // Default to required for unknown condition types
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error evaluating condition {ConditionId} of type {Type}",
                condition.Id, condition.Type);
            // Any exception from an evaluator is logged, and the condition counts as true.
            return true; // Default to required on error
        }
    }

    private bool EvaluateCostCondition(WorkflowCondition condition, App app)
    {
        // This overload parses with the current culture, so the separators in Value must follow
        // the server's culture.
        if (!decimal.TryParse(condition.Value, out var threshold))
        {
            _logger.LogWarning("Invalid cost threshold value: {Value}", condition.Value);
            return true; // Default to required if we can't parse the threshold
        }

        // A missing cost counts as 0, so for example GreaterThan 100 is false for an app with no
        // cost.
        var appCost = app.Cost ?? 0;

        // Operators outside the six numeric ones, such as Contains, fall back to cost >=
        // threshold.
        return condition.Operator switch
        {
            ConditionOperator.Equals => appCost == threshold,
            ConditionOperator.NotEquals => appCost != threshold,
            ConditionOperator.GreaterThan => appCost > threshold,
            ConditionOperator.GreaterThanOrEquals => appCost >= threshold,
            ConditionOperator.LessThan => appCost < threshold,
            ConditionOperator.LessThanOrEquals => appCost <= threshold,
            _ => appCost >= threshold // Default behavior for unknown operators
        };
    }

    private bool EvaluateCategoryCondition(WorkflowCondition condition, App app)
    {
        // Null values become empty strings. Every string contains and starts with "", so an empty
        // Value makes Contains, StartsWith and EndsWith true.
        var appCategory = app.Category ?? "";
        var targetCategory = condition.Value ?? "";

        return EvaluateStringCondition(condition.Operator, appCategory, targetCategory);
    }

    private bool EvaluatePlatformCondition(WorkflowCondition condition, App app)
    {
        // The platform is compared by its enum member name, so Value must spell that name, apart
        // from case.
        var appPlatform = app.Platform.ToString();
        var targetPlatform = condition.Value ?? "";

        return EvaluateStringCondition(condition.Operator, appPlatform, targetPlatform);
    }

    private bool EvaluatePublisherCondition(WorkflowCondition condition, App app)
    {
        var appPublisher = app.Publisher ?? "";
        var targetPublisher = condition.Value ?? "";

        return EvaluateStringCondition(condition.Operator, appPublisher, targetPublisher);
    }

    private bool EvaluateDepartmentCondition(WorkflowCondition condition, RequesterInfo? requesterInfo)
    {
        // Without requester data the department cannot be checked, so the condition counts as
        // satisfied.
        if (requesterInfo == null)
        {
            _logger.LogWarning("RequesterInfo is null for department condition evaluation");
            return true; // Default to required if we don't have requester info
        }

        var requesterDepartment = requesterInfo.Department ?? "";
        var targetDepartment = condition.Value ?? "";

        return EvaluateStringCondition(condition.Operator, requesterDepartment, targetDepartment);
    }

    private bool EvaluateStringCondition(ConditionOperator op, string actualValue, string targetValue)
    {
        // Comparisons ignore case under ordinal rules. For In and NotIn, Value is a
        // comma-separated list whose entries are trimmed and blanks dropped, so "Finance, HR"
        // matches "hr". An empty list makes In false and NotIn true. Numeric operators such as
        // GreaterThan fall back to Equals here.
        return op switch
        {
            ConditionOperator.Equals => actualValue.Equals(targetValue, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.NotEquals => !actualValue.Equals(targetValue, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.Contains => actualValue.Contains(targetValue, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.StartsWith => actualValue.StartsWith(targetValue, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.EndsWith => actualValue.EndsWith(targetValue, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.In => targetValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(v => actualValue.Equals(v, StringComparison.OrdinalIgnoreCase)),
            ConditionOperator.NotIn => !targetValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(v => actualValue.Equals(v, StringComparison.OrdinalIgnoreCase)),
            _ => actualValue.Equals(targetValue, StringComparison.OrdinalIgnoreCase)
        };
    }
}
