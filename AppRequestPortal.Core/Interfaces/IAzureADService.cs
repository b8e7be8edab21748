/*
 * Contract for directory work through Microsoft Graph, plus the records it returns: user and group
 * look-ups, group membership changes, group creation and deletion, and user details. Membership
 * changes and deletion report their outcome as a bool, and group creation reports it as a
 * CreateGroupResult.
 */
namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Directory look-ups and group membership through Microsoft Graph.
/// </summary>
public interface IAzureADService
{
    Task<bool> AddUserToGroupAsync(string userId, string groupId);
    Task<bool> AddDeviceToGroupAsync(string deviceId, string groupId);
    Task<string?> GetUserManagerAsync(string userId);
    Task<bool> IsUserInGroupAsync(string userId, string groupId);
    Task<IEnumerable<AzureADGroup>> GetGroupsAsync(string? search = null);
    Task<IEnumerable<AzureADUser>> SearchUsersAsync(string? search = null);
    Task<CreateGroupResult> CreateSecurityGroupAsync(string appName, string prefix, string? architecture = null, string? locale = null, string? version = null);
    Task<bool> DeleteGroupAsync(string groupId);
    Task<CreateGroupResult> CreateGroupAsync(CreateGroupRequest request);
    Task<UserDetails?> GetUserDetailsAsync(string userId);
    /// <summary>
    /// Looks up many users in one call and returns their details as a dictionary keyed by string.
    /// </summary>
    Task<Dictionary<string, UserDetails>> GetUserDetailsBatchAsync(IEnumerable<string> userIds);
    Task<IEnumerable<AzureADUser>> GetGroupMembersAsync(string groupId);
}

public record AzureADUser(string Id, string DisplayName, string? Email, string? UserPrincipalName);

public record AzureADGroup(string Id, string DisplayName, string? Description);

/// <summary>
/// Puts the manager's id, display name and email into the user's own record, next to the user's
/// details.
/// </summary>
public record UserDetails(
    string Id,
    string? DisplayName,
    string? Email,
    string? Department,
    string? Office,
    string? JobTitle,
    string? MobilePhone,
    string? BusinessPhone,
    string? ManagerId,
    string? ManagerDisplayName,
    string? ManagerEmail);

public record CreateGroupRequest(string DisplayName, string? Description, bool MailEnabled, bool SecurityEnabled);

/// <summary>
/// Carries GroupId and GroupName along with Success; ErrorMessage may be left out and then defaults
/// to null.
/// </summary>
public record CreateGroupResult(bool Success, string? GroupId, string? GroupName, string? ErrorMessage = null);

/// <summary>
/// Holds the photo as base64 text with its content type; both default to null, so a result with no
/// photo needs only HasPhoto.
/// </summary>
public record UserProfilePhoto(bool HasPhoto, string? PhotoBase64 = null, string? ContentType = null);
