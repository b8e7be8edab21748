/*
 * Wraps Microsoft Graph calls for directory groups, group membership, users, managers and profile
 * photos behind IAzureADService, mapping the SDK models into the application's own records. Every
 * method but CreateGroupForAppAsync catches exceptions and returns false, null, an empty sequence
 * or a failed CreateGroupResult instead of throwing; CreateGroupForAppAsync rethrows. The
 * group-creation methods first look up an exact display-name match and return that group rather
 * than posting a duplicate. The injected IMemoryCache holds two kinds of entry: membership answers
 * for five minutes under a user-and-group key, and user details for an hour under a per-user key.
 * The batch details method reads those user entries and fills gaps through the single-user lookup.
 */
using AppRequestPortal.Core.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

namespace AppRequestPortal.Infrastructure.Services;

public class AzureADService : IAzureADService
{
    private readonly GraphServiceClient _graphClient;
    private readonly ILogger<AzureADService> _logger;
    /// <summary>
    /// Membership and user-detail entries share this cache; their keys use different prefixes, so
    /// they cannot collide.
    /// </summary>
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Applied only when GetUserDetailsAsync stores an entry; GetUserDetailsBatchAsync reads those
    /// same entries, so this also sets how long batch results stay fresh.
    /// </summary>
    private static readonly TimeSpan UserDetailsCacheDuration = TimeSpan.FromMinutes(60);

    public AzureADService(GraphServiceClient graphClient, ILogger<AzureADService> logger, IMemoryCache cache)
    {
        _graphClient = graphClient;
        _logger = logger;
        _cache = cache;
    }

    /// <summary>
    /// Returns the id of an existing group named "App-{appName}-Users", or creates a mail-disabled
    /// security group with that name and returns its id; an empty string comes back if Graph gives
    /// no id.
    /// </summary>
    public async Task<string> CreateGroupForAppAsync(string appName, string appId)
    {
        try
        {
            var groupName = $"App-{appName}-Users";
            var groupDescription = $"Automatic group for app: {appName}";

            // First check if group already exists - escape single quotes for OData
            var escapedGroupName = groupName.Replace("'", "''");
            // Single quotes are doubled because OData string literals use '' as the escape. For
            // example, app name O'Hare gives displayName eq 'App-O''Hare-Users'; an undoubled
            // quote would end the literal early.
            var existingGroups = await _graphClient.Groups.GetAsync(requestConfiguration => {
                requestConfiguration.QueryParameters.Filter = $"displayName eq '{escapedGroupName}'";
            });

            // A null response or list makes the lifted comparison false, so creation proceeds;
            // when several groups share the name, the first returned is used.
            if (existingGroups?.Value?.Count > 0)
            {
                return existingGroups.Value[0].Id ?? string.Empty;
            }

            // Create new group
            var group = new Microsoft.Graph.Models.Group
            {
                DisplayName = groupName,
                Description = groupDescription,
                MailEnabled = false,
                MailNickname = $"app-{appId}",
                SecurityEnabled = true,
                GroupTypes = new List<string>() // Empty for security group
            };

            // The mail nickname comes from appId, not from the display name, so it is not cleaned
            // the way the other creation methods clean theirs.
            var createdGroup = await _graphClient.Groups.PostAsync(group);
            return createdGroup?.Id ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Written to the console and rethrown, so callers see the Graph exception, unlike the
            // other methods here.
            Console.WriteLine($"Error creating group for app {appName}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Adds the user by posting a $ref whose OData id is the v1.0 users URL for userId; any
    /// exception is turned into false.
    /// </summary>
    public async Task<bool> AddUserToGroupAsync(string userId, string groupId)
    {
        try
        {
            var directoryObject = new ReferenceCreate
            {
                OdataId = $"https://graph.microsoft.com/v1.0/users/{userId}"
            };

            await _graphClient.Groups[groupId].Members.Ref.PostAsync(directoryObject);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error adding user {userId} to group {groupId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Same $ref pattern as AddUserToGroupAsync, but through the devices path so the reference
    /// resolves to a device object; any exception gives false.
    /// </summary>
    public async Task<bool> AddDeviceToGroupAsync(string deviceId, string groupId)
    {
        try
        {
            var directoryObject = new ReferenceCreate
            {
                OdataId = $"https://graph.microsoft.com/v1.0/devices/{deviceId}"
            };

            await _graphClient.Groups[groupId].Members.Ref.PostAsync(directoryObject);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error adding device {deviceId} to group {groupId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Removes membership by deleting the member's $ref, with userId used as the member object id;
    /// any exception gives false.
    /// </summary>
    public async Task<bool> RemoveUserFromGroupAsync(string userId, string groupId)
    {
        try
        {
            await _graphClient.Groups[groupId].Members[userId].Ref.DeleteAsync();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error removing user {userId} from group {groupId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Yields the manager's object id. Null comes back both when Graph returns no object and when
    /// the call throws, so callers cannot tell these cases apart.
    /// </summary>
    public async Task<string?> GetUserManagerAsync(string userId)
    {
        try
        {
            var manager = await _graphClient.Users[userId].Manager.GetAsync();
            return manager?.Id;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error getting manager for user {userId}: {ex.Message}");
            return null;
        }
    }

    public async Task<bool> IsUserInGroupAsync(string userId, string groupId)
    {
        // One entry per user-group pair. Negative answers are cached too, so a membership added
        // elsewhere may read as false for up to five minutes.
        var cacheKey = $"GroupMembership_{userId}_{groupId}";
        
        // Try cache first
        if (_cache.TryGetValue<bool>(cacheKey, out var cachedResult))
        {
            return cachedResult;
        }

        try
        {
            // memberOf comes in pages; later pages are read until the group is found.
            var memberOf = await _graphClient.Users[userId].MemberOf.GetAsync();
            // An empty first page is cached as a non-member.
            if (memberOf?.Value == null)
            {
                _cache.Set(cacheKey, false, TimeSpan.FromMinutes(5));
                return false;
            }

            // Compares group object ids against the memberOf entries and stops paging at the first
            // match.
            var isMember = memberOf.Value.Any(g => g.Id == groupId);
            while (!isMember && memberOf?.OdataNextLink != null)
            {
                // Each further page is fetched from the previous page's next link. A null page
                // makes isMember false and ends the loop through the null check on the link.
                memberOf = await _graphClient.Users[userId].MemberOf.WithUrl(memberOf.OdataNextLink).GetAsync();
                isMember = memberOf?.Value?.Any(g => g.Id == groupId) == true;
            }
            
            // Cache the result for 5 minutes
            _cache.Set(cacheKey, isMember, TimeSpan.FromMinutes(5));
            
            return isMember;
        }
        catch (Exception ex)
        {
            // Errors are not cached, so the next call asks Graph again.
            Console.WriteLine($"Error checking if user {userId} is in group {groupId}: {ex.Message}");
            return false;
        }
    }

    public async Task<IEnumerable<AzureADGroup>> GetGroupsAsync(string? search = null)
    {
        try
        {
            // Reads one page of at most 50 groups; there is no continuation.
            var groups = await _graphClient.Groups.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Top = 50;
                requestConfiguration.QueryParameters.Select = new[] { "id", "displayName", "description", "groupTypes" };
                
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // Use $search for partial matching
                    requestConfiguration.QueryParameters.Search = $"\"displayName:{search}\"";
                    // Graph requires the eventual consistency header and $count for $search on
                    // directory objects, and the search cannot be combined with $orderby, hence
                    // the two branches.
                    requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                    requestConfiguration.QueryParameters.Count = true;
                }
                else
                {
                    requestConfiguration.QueryParameters.Orderby = new[] { "displayName" };
                }
            });

            if (groups?.Value == null)
                return Enumerable.Empty<AzureADGroup>();

            // Groups without an id and dynamic-membership groups are dropped; a dynamic group's
            // members come from its rule, so the add-member calls above would not apply.
            return groups.Value
                .Where(g => g.Id != null)
                .Where(g => g.GroupTypes == null || !g.GroupTypes.Contains("DynamicMembership")) // Exclude dynamic groups
                .Select(g => new AzureADGroup(g.Id!, g.DisplayName ?? "Unknown", g.Description));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error getting groups: {ex.Message}");
            return Enumerable.Empty<AzureADGroup>();
        }
    }

    public async Task<IEnumerable<AzureADUser>> SearchUsersAsync(string? search = null)
    {
        try
        {
            // Same single-page, top-50 pattern as GetGroupsAsync; a search term matches either
            // display name or mail.
            var users = await _graphClient.Users.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Top = 50;
                requestConfiguration.QueryParameters.Select = new[] { "id", "displayName", "mail", "userPrincipalName" };
                
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // Use $search for partial matching
                    requestConfiguration.QueryParameters.Search = $"\"displayName:{search}\" OR \"mail:{search}\"";
                    requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                    // Don't use $orderby with $search - it's not supported
                    requestConfiguration.QueryParameters.Count = true;
                }
                else
                {
                    requestConfiguration.QueryParameters.Orderby = new[] { "displayName" };
                    // No search filter - just get top users
                }
            });

            if (users?.Value == null)
                return Enumerable.Empty<AzureADUser>();

            // A missing display name becomes "Unknown"; mail and userPrincipalName pass through
            // and may be null.
            return users.Value
                .Where(u => u.Id != null)
                .Select(u => new AzureADUser(u.Id!, u.DisplayName ?? "Unknown", u.Mail, u.UserPrincipalName));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error searching users: {ex.Message}");
            return Enumerable.Empty<AzureADUser>();
        }
    }

    /// <summary>
    /// Builds a deployment group name from a cleaned app name plus optional parts. Example: prefix
    /// "APP-", appName "Foo (Pro)!", architecture "x64", locale "en-US", version "1.2" gives
    /// cleanAppName "Foo Pro" and group name "APP-Foo Pro-x64-en-US-v1-2-Required". The prefix
    /// itself is not cleaned.
    /// </summary>
    public async Task<CreateGroupResult> CreateSecurityGroupAsync(string appName, string prefix, string? architecture = null, string? locale = null, string? version = null)
    {
        try
        {
            // Clean app name - keep only alphanumeric, spaces, and dashes
            var cleanAppName = new string(appName.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim();
            
            // Build group name with optional parts
            var archPart = !string.IsNullOrEmpty(architecture) ? $"-{architecture}" : "";
            var localePart = !string.IsNullOrEmpty(locale) ? $"-{locale}" : "";
            var versionPart = !string.IsNullOrEmpty(version) ? $"-v{version.Replace('.', '-')}" : "";
            var groupName = $"{prefix}{cleanAppName}{archPart}{localePart}{versionPart}-Required";
            
            // The parenthesis appears when either architecture or locale is non-empty; only a null
            // part shows as "default". For example, x64 with a null locale gives " (x64,
            // default)", while an empty locale shows as an empty slot.
            var groupDescription = $"App Store deployment group for: {appName}" + 
                                  (string.IsNullOrEmpty(architecture) && string.IsNullOrEmpty(locale) ? "" : 
                                   $" ({architecture ?? "default"}, {locale ?? "default"})");

            // First check if group already exists - escape single quotes for OData
            var escapedGroupName = groupName.Replace("'", "''");
            var existingGroups = await _graphClient.Groups.GetAsync(requestConfiguration => {
                requestConfiguration.QueryParameters.Filter = $"displayName eq '{escapedGroupName}'";
            });

            // An existing group counts as success with no message, whereas CreateGroupAsync adds
            // "Group already exists".
            if (existingGroups?.Value?.Count > 0)
            {
                var existingGroup = existingGroups.Value[0];
                return new CreateGroupResult(true, existingGroup.Id, existingGroup.DisplayName);
            }

            // Clean group name for mail nickname (Azure AD restrictions - keep consistent with prefix)
            var cleanMailName = new string(groupName.Where(c => char.IsLetterOrDigit(c)).ToArray()).ToLower();
            if (cleanMailName.Length > 64) cleanMailName = cleanMailName.Substring(0, 64);

            // Create new security group
            var group = new Microsoft.Graph.Models.Group
            {
                DisplayName = groupName,
                Description = groupDescription,
                MailEnabled = false,
                MailNickname = cleanMailName,
                SecurityEnabled = true,
                GroupTypes = new List<string>() // Empty for security group
            };

            var createdGroup = await _graphClient.Groups.PostAsync(group);
            
            // A missing id is reported as a failed result rather than an exception.
            if (createdGroup?.Id == null)
            {
                return new CreateGroupResult(false, null, null, "Failed to create group - no ID returned");
            }

            return new CreateGroupResult(true, createdGroup.Id, createdGroup.DisplayName);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error creating security group for app {appName}: {ex.Message}");
            // The exception message is passed back in the result, so callers get Graph's error
            // text without a throw.
            return new CreateGroupResult(false, null, null, ex.Message);
        }
    }

    /// <summary>
    /// Deletes by object id; any exception gives false.
    /// </summary>
    public async Task<bool> DeleteGroupAsync(string groupId)
    {
        try
        {
            await _graphClient.Groups[groupId].DeleteAsync();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error deleting group {groupId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// General-purpose creation: display name, description, and the mail and security flags come
    /// from the request, with an empty GroupTypes list.
    /// </summary>
    public async Task<CreateGroupResult> CreateGroupAsync(CreateGroupRequest request)
    {
        try
        {
            // Check if group already exists
            var escapedGroupName = request.DisplayName.Replace("'", "''");
            var existingGroups = await _graphClient.Groups.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Filter = $"displayName eq '{escapedGroupName}'";
            });

            if (existingGroups?.Value?.Count > 0)
            {
                var existingGroup = existingGroups.Value[0];
                return new CreateGroupResult(true, existingGroup.Id, existingGroup.DisplayName, "Group already exists");
            }

            // Clean group name for mail nickname (Azure AD restrictions)
            var cleanMailName = new string(request.DisplayName.Where(c => char.IsLetterOrDigit(c)).ToArray()).ToLower();
            // A name with no letters or digits (for example "---") falls back to "group" plus the
            // first 15 hex digits of a new GUID, 20 characters in all, so the nickname is never
            // empty.
            if (string.IsNullOrEmpty(cleanMailName)) cleanMailName = $"group{Guid.NewGuid():N}".Substring(0, 20);
            // Longer nicknames are cut to 64 characters.
            if (cleanMailName.Length > 64) cleanMailName = cleanMailName.Substring(0, 64);

            var group = new Microsoft.Graph.Models.Group
            {
                DisplayName = request.DisplayName,
                Description = request.Description,
                MailEnabled = request.MailEnabled,
                MailNickname = cleanMailName,
                SecurityEnabled = request.SecurityEnabled,
                GroupTypes = new List<string>()
            };

            var createdGroup = await _graphClient.Groups.PostAsync(group);
            
            if (createdGroup?.Id == null)
            {
                return new CreateGroupResult(false, null, null, "Failed to create group - no ID returned");
            }

            return new CreateGroupResult(true, createdGroup.Id, createdGroup.DisplayName);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error creating group {request.DisplayName}: {ex.Message}");
            return new CreateGroupResult(false, null, null, ex.Message);
        }
    }

    /// <summary>
    /// Reads the whole photo into memory and returns it as base64 labelled image/jpeg. Any
    /// exception, including a user with no photo, yields a result flagged false.
    /// </summary>
    public async Task<UserProfilePhoto> GetUserPhotoAsync(string userId)
    {
        try
        {
            // The using declaration disposes the Graph stream when the method returns.
            using var photoStream = await _graphClient.Users[userId].Photo.Content.GetAsync();
            
            if (photoStream == null)
            {
                return new UserProfilePhoto(false);
            }

            using var memoryStream = new MemoryStream();
            await photoStream.CopyToAsync(memoryStream);
            var base64Photo = Convert.ToBase64String(memoryStream.ToArray());
            
            return new UserProfilePhoto(true, base64Photo, "image/jpeg");
        }
        catch (Exception ex)
        {
            // Photo not found or other error - not critical
            Console.WriteLine($"Could not retrieve photo for user {userId}: {ex.Message}");
            return new UserProfilePhoto(false);
        }
    }

    /// <summary>
    /// Get detailed user information from Microsoft Entra ID with caching
    /// </summary>
    public async Task<UserDetails?> GetUserDetailsAsync(string userId)
    {
        // An empty id returns null without touching the cache or Graph.
        if (string.IsNullOrEmpty(userId)) return null;
        
        // Try to get from cache first
        var cacheKey = $"UserDetails_{userId}";
        // Only successful lookups are stored, so a null or failed result is retried on the next
        // call.
        if (_cache.TryGetValue(cacheKey, out UserDetails? cached))
        {
            return cached;
        }
        
        try
        {
            // Call Microsoft Graph API to get user details
            var user = await _graphClient.Users[userId].GetAsync(requestConfiguration =>
            {
                // The selected fields are exactly those read into UserDetails below.
                requestConfiguration.QueryParameters.Select = new[] 
                { 
                    "id", 
                    "displayName", 
                    "mail", 
                    "userPrincipalName", 
                    "department",
                    "officeLocation",
                    "jobTitle",
                    "mobilePhone",
                    "businessPhones"
                };
            });
            
            if (user == null) return null;
            
            // Try to get manager information
            string? managerId = null;
            string? managerDisplayName = null;
            string? managerEmail = null;
            
            // The manager lookup has its own try. An ODataError (a Graph error response, such as
            // no manager set) leaves the manager fields null but still returns details. Any other
            // exception reaches the outer catch and makes the whole lookup return null.
            try
            {
                var managerResponse = await _graphClient.Users[userId].Manager.GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Select = new[] 
                    { 
                        "id", 
                        "displayName", 
                        "mail"
                    };
                });
                
                // The manager comes back as a directory object; its fields are copied only when it
                // is a User.
                if (managerResponse is User managerUser)
                {
                    managerId = managerUser.Id;
                    managerDisplayName = managerUser.DisplayName;
                    managerEmail = managerUser.Mail;
                }
            }
            catch (ODataError)
            {
                // Manager might not be set - this is OK, continue without manager info
            }
            
            // Id falls back to the requested id, Email prefers mail over userPrincipalName, and
            // only the first business phone is kept.
            var userDetails = new UserDetails(
                Id: user.Id ?? userId,
                DisplayName: user.DisplayName,
                Email: user.Mail ?? user.UserPrincipalName,
                Department: user.Department,
                Office: user.OfficeLocation,
                JobTitle: user.JobTitle,
                MobilePhone: user.MobilePhone,
                BusinessPhone: user.BusinessPhones?.FirstOrDefault(),
                ManagerId: managerId,
                ManagerDisplayName: managerDisplayName,
                ManagerEmail: managerEmail
            );
            
            // Cache for 60 minutes
            _cache.Set(cacheKey, userDetails, UserDetailsCacheDuration);
            
            return userDetails;
        }
        catch (Exception ex)
        {
            // Logged through ILogger as a warning rather than to the console; the null result is
            // not cached.
            _logger.LogWarning(ex, "Failed to get user details for {UserId}", userId);
            return null;
        }
    }

    /// <summary>
    /// Get multiple users' details in batch with caching and limited concurrency
    /// </summary>
    public async Task<Dictionary<string, UserDetails>> GetUserDetailsBatchAsync(IEnumerable<string> userIds)
    {
        // Keys are the requested id strings; ids that cannot be resolved are simply absent.
        var result = new Dictionary<string, UserDetails>();
        var toFetch = new List<string>();
        
        // Check cache first
        foreach (var userId in userIds.Distinct().Where(id => !string.IsNullOrEmpty(id)))
        {
            var cacheKey = $"UserDetails_{userId}";
            // A cached null is treated as a miss and fetched again.
            if (_cache.TryGetValue(cacheKey, out UserDetails? cached) && cached != null)
            {
                result[userId] = cached;
            }
            else
            {
                toFetch.Add(userId);
            }
        }
        
        // Fetch missing from Graph API with limited concurrency (to avoid rate limits)
        if (toFetch.Count > 0)
        {
            // At most five GetUserDetailsAsync calls run at once. Task.WhenAll starts every task,
            // but each waits here for a slot.
            var semaphore = new SemaphoreSlim(5);
            var tasks = toFetch.Select(async userId =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // GetUserDetailsAsync checks the cache again and stores its result, so users
                    // fetched here are cached for later calls. Its Graph failures come back as
                    // null rather than faulting the task.
                    var details = await GetUserDetailsAsync(userId);
                    return (userId, details);
                }
                finally
                {
                    // Releasing in finally keeps a slot from being held if the call throws.
                    semaphore.Release();
                }
            });
            
            var results = await Task.WhenAll(tasks);
            foreach (var (userId, details) in results)
            {
                if (details != null)
                {
                    result[userId] = details;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Get members of a group with user details
    /// </summary>
    public async Task<IEnumerable<AzureADUser>> GetGroupMembersAsync(string groupId)
    {
        try
        {
            // Only the first page, at most 100 members, is read.
            var members = await _graphClient.Groups[groupId].Members.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Top = 100;
                requestConfiguration.QueryParameters.Select = new[] 
                { 
                    "id", 
                    "displayName", 
                    "mail", 
                    "userPrincipalName"
                };
            });

            if (members?.Value == null)
                return Enumerable.Empty<AzureADUser>();

            // Only User members are kept; devices, nested groups and other object types are
            // skipped.
            return members.Value
                .OfType<Microsoft.Graph.Models.User>()
                .Where(u => u.Id != null)
                .Select(u => new AzureADUser(u.Id!, u.DisplayName ?? "Unknown", u.Mail, u.UserPrincipalName));
        }
        catch (Exception ex)
        {
            // Failures are logged through ILogger and give an empty sequence.
            _logger.LogError(ex, "Error getting members of group {GroupId}", groupId);
            return Enumerable.Empty<AzureADUser>();
        }
    }
}
