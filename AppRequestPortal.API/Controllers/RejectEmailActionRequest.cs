namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Request model for email reject action endpoint.
/// Used when approver clicks reject button and needs to provide a written reason.
/// </summary>
public record RejectEmailActionRequest(
    string Reason
);
