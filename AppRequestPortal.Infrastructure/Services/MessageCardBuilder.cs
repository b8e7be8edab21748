/*
 * Serializes an actionable MessageCard to JSON. The card shows the requester and the request's
 * facts and carries three actions: a one-click Approve POST, a Reject card that collects a reason
 * and posts it as a JSON body, and a link to the portal's requests tab. Both POST targets carry
 * the same escaped token in their query string.
 */
using System.Text.Json;
using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Builds the actionable message card put in approval mails. Its actions post to the API's
/// e-mail action endpoints (api/actions/approve|reject/{requestId}) with the request's token.
/// </summary>
public static class MessageCardBuilder
{
    /// <summary>
    /// originatorId is written as the card's originator; a null id is serialized as null, because
    /// the default options write null values.
    /// </summary>
    public static string BuildApprovalRequiredCard(AppRequest request, string token, string apiBaseUrl, string portalUrl, string? originatorId)
    {
        var baseUrl = apiBaseUrl.TrimEnd('/');
        // Escaping keeps characters such as +, / or = in the token intact once it is placed in the
        // query string.
        var query = $"?token={Uri.EscapeDataString(token)}";
        var card = new Dictionary<string, object?>
        {
            ["@type"] = "MessageCard",
            ["@context"] = "http://schema.org/extensions",
            ["originator"] = originatorId,
            ["summary"] = $"Approval required: {request.App?.DisplayName}",
            ["themeColor"] = "0078D4",
            ["title"] = $"App request: {request.App?.DisplayName}",
            ["sections"] = new[]
            {
                new
                {
                    // Null name or e-mail parts interpolate as empty text; a request with no
                    // e-mail, for example, shows "name ()".
                    activityTitle = $"{request.UserDisplayName} ({request.UserEmail})",
                    facts = new[]
                    {
                        new { name = "App", value = request.App?.DisplayName ?? "" },
                        new { name = "Publisher", value = request.App?.Publisher ?? "N/A" },
                        new { name = "Justification", value = request.Justification ?? "None provided" }
                    }
                }
            },
            ["potentialAction"] = new object[]
            {
                new Dictionary<string, object>
                {
                    ["@type"] = "HttpPOST",
                    ["name"] = "Approve",
                    ["target"] = $"{baseUrl}/api/actions/approve/{request.Id}{query}"
                },
                new Dictionary<string, object>
                {
                    ["@type"] = "ActionCard",
                    ["name"] = "Reject",
                    ["inputs"] = new[]
                    {
                        new Dictionary<string, object> { ["@type"] = "TextInput", ["id"] = "reason", ["isMultiline"] = true, ["title"] = "Reason" }
                    },
                    ["actions"] = new[]
                    {
                        new Dictionary<string, object>
                        {
                            ["@type"] = "HttpPOST",
                            ["name"] = "Reject",
                            ["target"] = $"{baseUrl}/api/actions/reject/{request.Id}{query}",
                            ["body"] = "{\"reason\": \"{{reason.value}}\"}",
                            ["bodyContentType"] = "application/json"
                        }
                    }
                },
                new Dictionary<string, object>
                {
                    ["@type"] = "OpenUri",
                    ["name"] = "Open portal",
                    ["targets"] = new[] { new { os = "default", uri = $"{portalUrl}/admin?tab=requests" } }
                }
            }
        };
        // Default options keep the dictionary keys exactly as written, "@type" included, and
        // anonymous-type properties keep their declared lower-case names.
        return JsonSerializer.Serialize(card);
    }
}
