namespace AppRequestPortal.Core.Models;

/// <summary>
/// Catalog entry for an Intune app as shown in the portal, with request settings, Graph assignment
/// defaults, store licensing and update tracking kept on one row.
/// </summary>
public class App
{
    /// <summary>
    /// Portal key; IntuneAppId holds the Graph identifier, so the two can differ.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string IntuneAppId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Publisher { get; set; }
    public string? Version { get; set; }
    public string? Architecture { get; set; }
    public string? Locale { get; set; }
    public string? IconUrl { get; set; }
    public string? IconBase64 { get; set; }
    public string? IconContentType { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Null means no cost is recorded, which is distinct from zero.
    /// </summary>
    public decimal? Cost { get; set; }
    public bool RequiresApproval { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsFeatured { get; set; }
    public AssignmentType AssignmentType { get; set; }
    public string? TargetGroupId { get; set; }
    public string? TargetGroupName { get; set; }
    public string? AzureADGroupId { get; set; }
    public string? AzureADGroupName { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime LastSyncDate { get; set; }
    public bool AllowAvailableUninstall { get; set; } = true;
    public bool RestartGracePeriodEnabled { get; set; } = true;
    /// <summary>
    /// Restart timings are in minutes: 1440 is 24 hours of grace, 15 the countdown and 240 a
    /// four-hour snooze.
    /// </summary>
    public int RestartGracePeriodMinutes { get; set; } = 1440;
    public int RestartCountdownMinutes { get; set; } = 15;
    public bool AllowSnoozeRestart { get; set; } = true;
    public int SnoozeDurationMinutes { get; set; } = 240;

    // =========================================================================
    // App Type Detection & Mapping
    // =========================================================================

    /// <summary>Raw @odata.type from Graph API, e.g. "#microsoft.graph.win32LobApp"</summary>
    public string? IntuneAppType { get; set; }

    /// <summary>Normalized platform: Windows, iOS, Android, macOS, Web, Unknown</summary>
    public AppPlatform Platform { get; set; }

    /// <summary>False for built-in Office apps, LoB apps, etc. — create assignments but cannot auto-install silently</summary>
    public bool IsSupportedAppType { get; set; }

    // =========================================================================
    // Graph Assignment Tracking
    // =========================================================================

    /// <summary>The ID returned by Graph API when an assignment is created for this app via this portal.</summary>
    public string? IntuneAssignmentId { get; set; }

    // =========================================================================
    // Assignment Settings (defaults applied when creating Graph assignments)
    // =========================================================================

    /// <summary>Optional: target an assignment filter instead of a group</summary>
    public string? FilterId { get; set; }
    /// <summary>
    /// Display copy of the filter, kept next to FilterId so the UI need not look it up again;
    /// FilterType says whether it includes or excludes.
    /// </summary>
    public string? FilterName { get; set; }
    public AssignmentFilterType FilterType { get; set; }

    /// <summary>How the app is installed on the device (System = silent/SYSTEM, User = logged-in user context)</summary>
    public InstallBehavior InstallBehavior { get; set; }

    /// <summary>Controls whether Windows can restart after installation</summary>
    public DeviceRestartBehavior DeviceRestartBehavior { get; set; }

    /// <summary>Controls what notifications end users see during installation</summary>
    public EndUserNotification EndUserNotification { get; set; }

    /// <summary>Controls Delivery Optimization download priority</summary>
    public DeliveryOptimizationPriority DeliveryOptimizationPriority { get; set; }

    // =========================================================================
    // VPP / App Store App Management
    // =========================================================================

    public bool IsVppApp { get; set; } = false;
    /// <summary>
    /// License counts are nullable, so an unknown count is distinct from zero; nothing here keeps
    /// used at or below total.
    /// </summary>
    public string? VppTokenId { get; set; }
    public int? VppLicenseCount { get; set; }
    public int? VppUsedLicenseCount { get; set; }

    /// <summary>iOS: bundle identifier (e.g. com.microsoft.PortalV2)</summary>
    public string? BundleId { get; set; }

    /// <summary>Minimum supported OS version</summary>
    public string? MinimumOsVersion { get; set; }

    /// <summary>Public store URL (App Store or Play Store)</summary>
    public string? StoreUrl { get; set; }

    // =========================================================================
    // Software Update Management
    // =========================================================================

    /// <summary>Winget package ID this app is tracking for update management</summary>
    public string? SourceWingetPackageId { get; set; }

    /// <summary>True if this app entry is being actively managed for software updates</summary>
    public bool IsUpdateApp { get; set; } = false;

    /// <summary>Most recently discovered version from the winget catalog</summary>
    public string? LatestAvailableVersion { get; set; }

    /// <summary>When the last update check was performed for this app</summary>
    public DateTime? LastUpdateCheckDate { get; set; }

    /// <summary>Result of the most recent update check</summary>
    public WingetUpdateCheckStatus LastUpdateCheckStatus { get; set; }

    /// <summary>Human-readable detail from the last update check (error message, matched name, etc.)</summary>
    public string? LastUpdateCheckStatusMessage { get; set; }

    /// <summary>True if a newer version has been detected that has not yet been deployed to Intune</summary>
    public bool UpdateAvailable { get; set; } = false;

    // =========================================================================
    // Approval Workflow
    // =========================================================================

    /// <summary>When set, overrides AutoDeploy on the winget catalog entry for this specific app</summary>
    public bool? AutoDeployOverride { get; set; }

    /// <summary>If true, users must acknowledge an acknowledgment text before submitting a request</summary>
    public bool RequiresAcknowledgment { get; set; } = false;

    /// <summary>The text users must acknowledge if RequiresAcknowledgment is true</summary>
    public string? AcknowledgmentText { get; set; }

    // Navigation properties
    public ApprovalWorkflow? ApprovalWorkflow { get; set; }
    /// <summary>
    /// Collections start empty rather than null, so callers can enumerate or add without a null
    /// check.
    /// </summary>
    public ICollection<AppRequest> AppRequests { get; set; } = [];
    public ICollection<AppApprover> AppApprovers { get; set; } = [];

    // =========================================================================
    // Helpers
    // =========================================================================

    /// <summary>
    /// Maps a raw @odata.type value from Graph API to (Platform, IsSupported, TypeName).
    /// Handles nested sub-types such as #microsoft.graph.winGetApp, #microsoft.graph.officeSuiteApp.
    /// </summary>
    public static (AppPlatform Platform, bool IsSupported, string TypeName) GetAppTypeInfo(string? odataType)
    {
        // Null and empty both map to Unknown and unsupported, so a missing type never lands in the
        // switch.
        if (string.IsNullOrEmpty(odataType))
            return (AppPlatform.Unknown, false, "Unknown");

        // Strips the Graph namespace prefix and lowercases, so "#microsoft.graph.Win32LobApp" and
        // "win32lobapp" both match "win32lobapp" below.
        var t = odataType.Replace("#microsoft.graph.", "").ToLowerInvariant();

        // Order between arms does not matter since every pattern is an exact constant; a new type
        // must be added in lowercase without the prefix or it falls to the default arm.
        return t switch
        {
            // Windows — Win32 / Winget supported for silent auto-deploy
            "win32lobapp"                    => (AppPlatform.Windows, true,  "Win32"),
            "wingetapp"                      => (AppPlatform.Windows, true,  "Microsoft Store (New)"),
            "microsoftstoreforbusinessapp"   => (AppPlatform.Windows, true,  "Microsoft Store for Business"),
            "windowsuniversalappx"           => (AppPlatform.Windows, false, "Windows Universal (LoB)"),
            "windowsmobilemsi"               => (AppPlatform.Windows, false, "Windows MSI (LoB)"),
            "windowsappx"                    => (AppPlatform.Windows, false, "Windows AppX (LoB)"),

            // iOS — Store supported; LoB not supported
            "iosstoreapp"                    => (AppPlatform.iOS,     true,  "iOS Store"),
            "iosvppapp"                      => (AppPlatform.iOS,     true,  "iOS VPP"),
            "managediosstoreapp"             => (AppPlatform.iOS,     true,  "Managed iOS Store"),
            "ioslobapp"                      => (AppPlatform.iOS,     false, "iOS (LoB)"),
            "managedioslobapp"               => (AppPlatform.iOS,     false, "Managed iOS (LoB)"),

            // Android — Store and Work supported
            "androidstoreapp"                => (AppPlatform.Android, true,  "Android Store"),
            "androidmanagedstoreapp"         => (AppPlatform.Android, true,  "Managed Google Play"),
            "managedandroidstoreapp"         => (AppPlatform.Android, true,  "Managed Android Store"),
            "androidlobapp"                  => (AppPlatform.Android, false, "Android (LoB)"),
            "managedandroidlobapp"           => (AppPlatform.Android, false, "Managed Android (LoB)"),
            "androidforworkapp"              => (AppPlatform.Android, true,  "Android for Work"),

            // macOS
            "macoslobapp"                    => (AppPlatform.MacOS,   false, "macOS (LoB)"),
            "macosdmgapp"                    => (AppPlatform.MacOS,   false, "macOS DMG"),
            "macospkgapp"                    => (AppPlatform.MacOS,   false, "macOS PKG"),
            "macosmicrosoftedgeapp"          => (AppPlatform.MacOS,   false, "macOS Edge"),
            "macosmicrosoftdefenderapp"      => (AppPlatform.MacOS,   false, "macOS Defender"),
            "macosofficesuiteapp"            => (AppPlatform.MacOS,   false, "macOS Office"),

            // Web
            "webapp"                         => (AppPlatform.Web,     true,  "Web App"),

            // Windows OEM built-ins — creates assignment but cannot install silently
            "windowsmicrosoftedgeapp"        => (AppPlatform.Windows, false, "Microsoft Edge"),
            "officesuiteapp"                 => (AppPlatform.Windows, false, "Office Suite"),

            _ => (AppPlatform.Unknown, false, odataType.Replace("#microsoft.graph.", ""))
        };
    }
}
