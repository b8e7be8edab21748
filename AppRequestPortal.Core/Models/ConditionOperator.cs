/*
 * Eleven comparison operators; only Equals is given a value, so NotIn implicitly becomes ten.
 */
namespace AppRequestPortal.Core.Models;

public enum ConditionOperator
{
    Equals = 0,
    NotEquals,
    GreaterThan,
    GreaterThanOrEquals,
    LessThan,
    LessThanOrEquals,
    Contains,
    StartsWith,
    EndsWith,
    In,
    NotIn
}
