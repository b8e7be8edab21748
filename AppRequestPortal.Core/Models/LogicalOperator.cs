/*
 * Two logical operators: And is zero and the default, Or is one.
 */
namespace AppRequestPortal.Core.Models;

public enum LogicalOperator
{
    And = 0,
    Or = 1
}
