/*
 * Carries an optional comment with an approval decision, null when omitted.
 */
namespace AppRequestPortal.API.Controllers
{
    public record ApprovalDecisionDto(string? Comments = null);
}
