/*
 * Keeps one portal settings row (Id 1) in the database and serves reads through a memory cache
 * entry that expires five minutes after it is set. GetSettingsAsync tries the cache, then the
 * database, and on first use builds a row from configuration values, saves it and caches it.
 * UpdateSettingsAsync copies the editable fields onto the stored row, or inserts the given object
 * as Id 1 if none exists, then saves and removes the cache entry so the next read reloads from the
 * database. Every method here shares the same database context and the one cache key.
 */
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AppRequestPortal.Infrastructure.Services;

/// <summary>
/// Service for accessing portal settings stored in the database.
/// Falls back to appsettings.json for backwards compatibility.
/// </summary>
public class PortalSettingsService : IPortalSettingsService
{
    private readonly AppDbContext _dbContext;
    private readonly IMemoryCache _cache;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PortalSettingsService> _logger;
    /// <summary>
    /// Single key for the whole settings object: GetSettingsAsync fills it and ClearCache removes
    /// it.
    /// </summary>
    private const string CacheKey = "PortalSettings";
    /// <summary>
    /// Because of this expiry, a change written to the row by anything other than
    /// UpdateSettingsAsync can go unseen for up to five minutes.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    public PortalSettingsService(
        AppDbContext dbContext,
        IMemoryCache cache,
        IConfiguration configuration,
        ILogger<PortalSettingsService> logger)
    {
        _dbContext = dbContext;
        _cache = cache;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Returns the cached object when present; otherwise loads or creates row Id 1 and caches it. A
    /// cache entry holding null counts as a miss.
    /// </summary>
    public async Task<PortalSettings> GetSettingsAsync()
    {
        // Try to get from cache first
        if (_cache.TryGetValue(CacheKey, out PortalSettings? cachedSettings) && cachedSettings != null)
        {
            // The cache holds this object by reference, so a caller that modifies the returned
            // instance changes what later readers get until the entry is removed or expires.
            return cachedSettings;
        }

        // Get from database
        var settings = await _dbContext.PortalSettings.FirstOrDefaultAsync(s => s.Id == 1);

        // No row yet means first use: defaults are seeded from configuration and saved before
        // caching. Two concurrent first calls can both reach here; the one whose insert of Id 1
        // fails reads the row the other saved.
        if (settings == null)
        {
            // Create default settings from configuration (first-time migration)
            settings = CreateDefaultSettings();
            _dbContext.PortalSettings.Add(settings);
            try
            {
                await _dbContext.SaveChangesAsync();
                _logger.LogInformation("Created default portal settings from configuration");
            }
            catch (DbUpdateException)
            {
                // The failed insert stays tracked as Added with key 1, so it must be detached
                // first. Otherwise the next query could not attach the stored row with the same
                // key, and a later SaveChangesAsync on this context would retry the insert.
                _dbContext.Entry(settings).State = EntityState.Detached;
                // If the save failed for another reason and there is still no row, FirstAsync
                // throws instead of returning null.
                settings = await _dbContext.PortalSettings.FirstAsync(s => s.Id == 1);
            }
        }

        // Cache for future requests
        _cache.Set(CacheKey, settings, CacheDuration);

        return settings;
    }

    /// <summary>
    /// Reads the row straight from the database rather than the cache, so the copy below works on a
    /// freshly tracked entity.
    /// </summary>
    public async Task<PortalSettings> UpdateSettingsAsync(PortalSettings settings, string modifiedBy)
    {
        var existing = await _dbContext.PortalSettings.FirstOrDefaultAsync(s => s.Id == 1);

        if (existing == null)
        {
            // On the insert path the caller's own object becomes the tracked entity. Its Id is
            // forced to 1 so GetSettingsAsync finds it.
            settings.Id = 1;
            settings.LastModified = DateTime.UtcNow;
            settings.ModifiedBy = modifiedBy;
            _dbContext.PortalSettings.Add(settings);
        }
        else
        {
            // Update properties
            existing.EmailSendAsUserId = settings.EmailSendAsUserId;
            // Only the properties listed here are written. Id and any PortalSettings property not
            // named below keep their stored values, so a new setting is not saved until it is
            // added to this list.
            existing.EmailFromAddress = settings.EmailFromAddress;
            existing.EmailPortalUrl = settings.EmailPortalUrl;
            existing.EmailNotificationsEnabled = settings.EmailNotificationsEnabled;
            existing.ActionableEmailsEnabled = settings.ActionableEmailsEnabled;
            existing.ActionableEmailApiBaseUrl = settings.ActionableEmailApiBaseUrl;
            existing.ActionableEmailOriginatorId = settings.ActionableEmailOriginatorId;
            existing.TeamsBotEnabled = settings.TeamsBotEnabled;
            existing.TeamsBotAppId = settings.TeamsBotAppId;
            existing.TeamsBotNotifyOnApprovalRequired = settings.TeamsBotNotifyOnApprovalRequired;
            existing.TeamsBotNotifyOnApproved = settings.TeamsBotNotifyOnApproved;
            existing.TeamsBotNotifyOnRejected = settings.TeamsBotNotifyOnRejected;
            existing.TeamsBotNotifyOnInstalled = settings.TeamsBotNotifyOnInstalled;
            existing.TeamsBotNotifyOnAppPublished = settings.TeamsBotNotifyOnAppPublished;
            existing.ApprovalRemindersEnabled = settings.ApprovalRemindersEnabled;
            existing.ReminderIntervalDays = settings.ReminderIntervalDays;
            existing.MaxReminderCount = settings.MaxReminderCount;
            existing.RequestEscalationEnabled = settings.RequestEscalationEnabled;
            existing.EscalationThresholdHours = settings.EscalationThresholdHours;
            existing.EscalationRecipientEmail = settings.EscalationRecipientEmail;
            existing.EscalationRecipientGroupId = settings.EscalationRecipientGroupId;
            existing.EscalationRecipientGroupName = settings.EscalationRecipientGroupName;
            existing.AdminGroupId = settings.AdminGroupId;
            existing.AdminGroupName = settings.AdminGroupName;
            existing.ApproverGroupId = settings.ApproverGroupId;
            existing.ApproverGroupName = settings.ApproverGroupName;
            existing.UserAccessGroupId = settings.UserAccessGroupId;
            existing.UserAccessGroupName = settings.UserAccessGroupName;
            existing.RequestOnBehalfGroupId = settings.RequestOnBehalfGroupId;
            existing.RequestOnBehalfGroupName = settings.RequestOnBehalfGroupName;
            existing.RequireManagerApproval = settings.RequireManagerApproval;
            existing.AutoCreateGroups = settings.AutoCreateGroups;
            // A null prefix becomes "AppStore-", the same fallback CreateDefaultSettings uses. An
            // empty string is stored as given.
            existing.GroupNamePrefix = settings.GroupNamePrefix ?? "AppStore-";
            existing.MaxFeaturedApps = settings.MaxFeaturedApps;
            existing.DarkModeEnabled = settings.DarkModeEnabled;
            existing.HeroAppId = settings.HeroAppId;
            existing.WingetRepoUrl = settings.WingetRepoUrl;
            existing.GitHubPersonalAccessToken = settings.GitHubPersonalAccessToken;
            existing.VerifyManifestIntegrity = settings.VerifyManifestIntegrity;
            existing.WingetUpdateCheckEnabled = settings.WingetUpdateCheckEnabled;
            existing.WingetUpdateCheckIntervalHours = settings.WingetUpdateCheckIntervalHours;
            existing.WingetUpdateNotificationsEnabled = settings.WingetUpdateNotificationsEnabled;
            existing.AutoCheckUpdates = settings.AutoCheckUpdates;
            existing.ShowUpdateNotification = settings.ShowUpdateNotification;
            existing.HelpDeskCostPerTicket = settings.HelpDeskCostPerTicket;
            existing.CurrencyCode = settings.CurrencyCode;
            existing.CurrencySymbol = settings.CurrencySymbol;
            existing.CompanyName = settings.CompanyName;
            existing.CompanyLogoBase64 = settings.CompanyLogoBase64;
            existing.CompanyLogoContentType = settings.CompanyLogoContentType;
            existing.SupportEmail = settings.SupportEmail;
            existing.SupportPhone = settings.SupportPhone;
            existing.EmailNotifyOnSubmitted = settings.EmailNotifyOnSubmitted;
            existing.EmailNotifyOnApproved = settings.EmailNotifyOnApproved;
            existing.EmailNotifyOnRejected = settings.EmailNotifyOnRejected;
            existing.EmailNotifyOnApprovalRequired = settings.EmailNotifyOnApprovalRequired;
            existing.EmailNotifyOnInstalled = settings.EmailNotifyOnInstalled;
            existing.EmailNotifyOnAppPublished = settings.EmailNotifyOnAppPublished;
            existing.LastModified = DateTime.UtcNow;
            existing.ModifiedBy = modifiedBy;
            // Returning the tracked row gives the caller the stored values, including the new
            // LastModified, rather than the object that was passed in.
            settings = existing;
        }

        // The save happens before the cache is cleared, so a read after the clear loads the new
        // values. If the save throws, the method stops here and the old cached copy stays in
        // place.
        await _dbContext.SaveChangesAsync();

        // Clear cache
        ClearCache();

        _logger.LogInformation("Portal settings updated by {ModifiedBy}", modifiedBy);

        return settings;
    }

    public void ClearCache()
    {
        // Removing a key that is not present does nothing, so this is safe to call at any time.
        _cache.Remove(CacheKey);
    }

    /// <summary>
    /// Builds the first-use row from configuration. Properties not set here keep the defaults
    /// defined in PortalSettings.
    /// </summary>
    private PortalSettings CreateDefaultSettings()
    {
        // Read from appsettings for initial values
        var requireManagerApproval = _configuration["AppSettings:RequireManagerApproval"];
        // Empty or missing values default to true. Otherwise bool.Parse accepts only "true" or
        // "false", ignoring case and surrounding whitespace. For example, "False" gives false,
        // while "no" or "0" throws FormatException out of GetSettingsAsync.
        var autoCreateGroups = _configuration["AppSettings:AutoCreateGroups"];

        // EmailNotificationsEnabled starts on only when a send-as user id is configured. For
        // example, an empty SendAsUserId leaves notifications off.
        return new PortalSettings
        {
            Id = 1,
            // Email
            EmailSendAsUserId = _configuration["EmailSettings:SendAsUserId"],
            EmailFromAddress = _configuration["EmailSettings:FromAddress"],
            EmailPortalUrl = _configuration["EmailSettings:PortalUrl"],
            EmailNotificationsEnabled = !string.IsNullOrEmpty(_configuration["EmailSettings:SendAsUserId"]),
            // Groups
            AdminGroupId = _configuration["AppSettings:AdminGroupId"],
            ApproverGroupId = _configuration["AppSettings:ApproverGroupId"],
            // Approval
            RequireManagerApproval = string.IsNullOrEmpty(requireManagerApproval) || bool.Parse(requireManagerApproval),
            // Groups
            AutoCreateGroups = string.IsNullOrEmpty(autoCreateGroups) || bool.Parse(autoCreateGroups),
            GroupNamePrefix = _configuration["AppSettings:GroupNamePrefix"] ?? "AppStore-",
            // Metadata
            LastModified = DateTime.UtcNow,
            ModifiedBy = "System"
        };
    }
}
