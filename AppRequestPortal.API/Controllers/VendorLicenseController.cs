/*
 * Serves the deployment-wide license agreement: it reports whether the current version has been
 * accepted, returns the agreement text, and records an acceptance. Acceptance state lives in a
 * single VendorLicenseAcceptance row with key 1. The status and accept endpoints both read that
 * row through FindAsync(1), and the accept endpoint creates or overwrites it. The stored
 * AcceptedVersion is compared with CurrentEulaVersion, so changing that constant makes status
 * report RequiresAcceptance until someone accepts again. Accepting needs an authenticated caller
 * who passes IsAdminAsync, which looks up the admin group and then asks Azure AD about membership;
 * the claim helpers feed identity values into the stored record.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;

namespace AppRequestPortal.API.Controllers;

/// <summary>
/// Controller for TalmeVan vendor-level EULA/license agreement management.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class VendorLicenseController : ControllerBase
{
    /// <summary>
    /// Gives access to the VendorLicenseAcceptances set, which holds the one acceptance row read by
    /// GetEulaStatus and written by AcceptEula.
    /// </summary>
    private readonly AppDbContext _dbContext;
    /// <summary>
    /// The settings service and configuration are the two sources IsAdminAsync consults for the
    /// admin group id, in that order; the Azure AD service then checks membership.
    /// </summary>
    private readonly IPortalSettingsService _settingsService;
    private readonly IAzureADService _azureADService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<VendorLicenseController> _logger;

    /// <summary>
    /// Compared by exact string equality with the stored AcceptedVersion; for example, stored "1.0"
    /// against a constant changed to "1.1" yields RequiresAcceptance true. Being public const, its
    /// value is compiled into any other assembly that references it.
    /// </summary>
    public const string CurrentEulaVersion = "1.0";

    public VendorLicenseController(
        AppDbContext dbContext,
        IPortalSettingsService settingsService,
        IAzureADService azureADService,
        IConfiguration configuration,
        ILogger<VendorLicenseController> logger)
    {
        _dbContext = dbContext;
        _settingsService = settingsService;
        _azureADService = azureADService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Returns the first claim present among the short "oid" name and the two long URI forms that
    /// inbound claim mapping may produce, or null if none is found.
    /// </summary>
    private string? GetUserId() =>
        User.FindFirstValue("oid") ??
        User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier") ??
        User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

    /// <summary>
    /// The value stored as AcceptedByEmail is whichever of these claims comes first, so it may be a
    /// sign-in name rather than a mailbox address.
    /// </summary>
    private string? GetUserEmail() =>
        User.FindFirstValue("preferred_username") ??
        User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress") ??
        User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn");

    /// <summary>
    /// May return null; AcceptEula still proceeds, because it checks only the user id and email.
    /// </summary>
    private string? GetUserDisplayName() =>
        User.FindFirstValue("name") ??
        User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name");

    /// <summary>
    /// Tenant id is stored on the acceptance row and logged, and null is accepted.
    /// </summary>
    private string? GetTenantId() =>
        User.FindFirstValue("tid") ??
        User.FindFirstValue("http://schemas.microsoft.com/identity/claims/tenantid");

    /// <summary>
    /// Resolves the admin group id from portal settings, then from configuration. It returns true
    /// when neither is set, false when the caller has no object id, and otherwise the result of the
    /// group membership check.
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var adminGroupId = settings.AdminGroupId;

        if (string.IsNullOrEmpty(adminGroupId))
        {
            // Used only when the settings value is null or empty, so a group set in portal
            // settings overrides configuration.
            adminGroupId = _configuration["AppSettings:AdminGroupId"];
        }

        if (string.IsNullOrEmpty(adminGroupId))
        {
            // With neither source set, every authenticated caller of AcceptEula passes this check.
            return true; // No admin group configured - allow all
        }

        var userId = GetUserId();
        // Membership cannot be checked without an object id, so the caller is treated as a
        // non-admin.
        if (string.IsNullOrEmpty(userId))
        {
            return false;
        }

        return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
    }

    /// <summary>
    /// Get the current EULA status for this deployment.
    /// </summary>
    [HttpGet("status")]
    [AllowAnonymous]
    public async Task<IActionResult> GetEulaStatus()
    {
        try
        {
            // Key 1 is the fixed key of the single acceptance row, and AcceptEula writes under the
            // same key.
            var acceptance = await _dbContext.VendorLicenseAcceptances.FindAsync(1);

            // No row means no acceptance has been recorded yet, so the acceptor fields stay at
            // their defaults.
            if (acceptance == null)
            {
                return Ok(new VendorEulaStatusDto
                {
                    IsAccepted = false,
                    CurrentVersion = CurrentEulaVersion,
                    RequiresAcceptance = true
                });
            }

            // Example: a stored "1.0" matches the constant "1.0", so requiresAcceptance is false
            // and IsAccepted is true.
            var requiresAcceptance = acceptance.AcceptedVersion != CurrentEulaVersion;

            // When an older version was accepted, the response reports IsAccepted false but still
            // shows who accepted that older version and when.
            return Ok(new VendorEulaStatusDto
            {
                IsAccepted = !requiresAcceptance,
                CurrentVersion = CurrentEulaVersion,
                AcceptedVersion = acceptance.AcceptedVersion,
                AcceptedByEmail = acceptance.AcceptedByEmail,
                AcceptedByDisplayName = acceptance.AcceptedByDisplayName,
                AcceptedDate = acceptance.AcceptedDate,
                RequiresAcceptance = requiresAcceptance
            });
        }
        catch (Exception ex)
        {
            // Any failure here, including a database error, produces a response with
            // CurrentVersion left at its default, because only the two flags are set.
            _logger.LogError(ex, "Error checking vendor EULA status");
            // Allow access on error - don't block users if there's a database issue
            return Ok(new VendorEulaStatusDto
            {
                IsAccepted = true,
                RequiresAcceptance = false
            });
        }
    }

    /// <summary>
    /// Get the EULA content for display.
    /// </summary>
    [HttpGet("content")]
    [AllowAnonymous]
    public IActionResult GetEulaContent()
    {
        // Needs no database access or sign-in, and its Version matches the constant that
        // GetEulaStatus compares against, so the client shows the same version it will accept.
        return Ok(new VendorEulaContentDto
        {
            Version = CurrentEulaVersion,
            Title = "TalmeVan App Request Portal License Agreement",
            LastUpdated = new DateTime(2026, 2, 12),
            Content = GetEulaText()
        });
    }

    /// <summary>
    /// Accept the vendor EULA. Records the admin's OID and tenant ID.
    /// </summary>
    [HttpPost("accept")]
    [Authorize]
    public async Task<IActionResult> AcceptEula()
    {
        // The admin check runs before any request data is read, so a non-admin never reaches the
        // database write.
        var isAdmin = await IsAdminAsync();

        if (!isAdmin)
        {
            // StatusCode(403, body) sends the JSON message to the client, whereas Forbid would
            // hand the response to the authentication scheme instead.
            return StatusCode(403, new { message = "Admin access required to accept the license agreement" });
        }

        try
        {
            var userId = GetUserId();
            var userEmail = GetUserEmail();
            var userDisplayName = GetUserDisplayName();
            var tenantId = GetTenantId();

            // The user id and email are required; the display name and tenant id may be null and
            // are stored as they are.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(userEmail))
            {
                return BadRequest(new { message = "User information not available" });
            }

            // Get request metadata for audit trail
            var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
            // Header values are joined into one string, and an absent header gives an empty string
            // rather than null.
            var userAgent = Request.Headers.UserAgent.ToString();

            var existing = await _dbContext.VendorLicenseAcceptances.FindAsync(1);

            if (existing != null)
            {
                // Update existing acceptance (new version)
                existing.AcceptedVersion = CurrentEulaVersion;
                // The previous acceptor's details are overwritten, so the row holds only the
                // latest acceptance and no history.
                existing.AcceptedByUserId = userId;
                existing.AcceptedByEmail = userEmail;
                existing.AcceptedByDisplayName = userDisplayName;
                existing.AcceptedDate = DateTime.UtcNow;
                existing.IpAddress = ipAddress;
                // Caps the stored agent at 500 characters; for example, a 620-character header
                // keeps characters 0 through 499.
                existing.UserAgent = userAgent?.Length > 500 ? userAgent[..500] : userAgent;
                existing.TenantId = tenantId;

                // The entity is already tracked from FindAsync; Update marks all of its properties
                // modified, so every column is written.
                _dbContext.VendorLicenseAcceptances.Update(existing);
            }
            else
            {
                // Create new acceptance record
                var acceptance = new VendorLicenseAcceptance
                {
                    Id = 1,
                    AcceptedVersion = CurrentEulaVersion,
                    AcceptedByUserId = userId,
                    AcceptedByEmail = userEmail,
                    AcceptedByDisplayName = userDisplayName,
                    AcceptedDate = DateTime.UtcNow,
                    IpAddress = ipAddress,
                    UserAgent = userAgent?.Length > 500 ? userAgent[..500] : userAgent,
                    TenantId = tenantId
                };

                // Inserted with the explicit key 1 so that later FindAsync(1) calls find it.
                _dbContext.VendorLicenseAcceptances.Add(acceptance);
            }

            // A failure while saving, such as a constraint error, falls to the catch block below
            // and returns 500.
            await _dbContext.SaveChangesAsync();

            // The audit log records version, email, user id and tenant; the IP address and user
            // agent are kept only in the database row.
            _logger.LogInformation(
                "Vendor EULA v{Version} accepted by {Email} ({UserId}) from tenant {TenantId}",
                CurrentEulaVersion, userEmail, userId, tenantId);

            // The response is built from local values without re-reading the row, and AcceptedDate
            // comes from a fresh clock read rather than the stored value.
            return Ok(new VendorEulaStatusDto
            {
                IsAccepted = true,
                CurrentVersion = CurrentEulaVersion,
                AcceptedVersion = CurrentEulaVersion,
                AcceptedByEmail = userEmail,
                AcceptedByDisplayName = userDisplayName,
                AcceptedDate = DateTime.UtcNow,
                RequiresAcceptance = false
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accepting vendor EULA");
            // The client gets a generic message, and the exception details appear only in the log
            // entry above.
            return StatusCode(500, new { message = "Error accepting license agreement" });
        }
    }

    /// <summary>
    /// Returns HTML markup as a verbatim string, where doubled quotes yield literal quote
    /// characters, so the client must render it as HTML. Editing this text does not change the
    /// version, so CurrentEulaVersion must change for existing acceptances to be reported as
    /// outdated.
    /// </summary>
    private static string GetEulaText()
    {
        return @"
<h2>TalmeVan App Request Portal - End User License Agreement</h2>

<p><strong>Effective Date:</strong> February 12, 2026</p>

<p>PLEASE READ THIS END USER LICENSE AGREEMENT (""AGREEMENT"") CAREFULLY BEFORE USING THE APP REQUEST PORTAL SOFTWARE. BY CLICKING ""I ACCEPT"" OR BY INSTALLING, COPYING, OR OTHERWISE USING THE SOFTWARE, YOU AGREE TO BE BOUND BY THE TERMS OF THIS AGREEMENT. IF YOU DO NOT AGREE TO THESE TERMS, DO NOT USE THE SOFTWARE.</p>

<h3>1. DEFINITIONS</h3>
<p><strong>""Software""</strong> means the TalmeVan App Request Portal application, including all updates, upgrades, and related documentation.</p>
<p><strong>""Licensee""</strong> means the organization or individual that has obtained a valid license to use the Software.</p>
<p><strong>""TalmeVan""</strong> means TalmeVan, the developer and licensor of the Software.</p>
<p><strong>""Authorized Users""</strong> means employees, contractors, and agents of Licensee who are authorized to use the Software.</p>

<h3>2. LICENSE GRANT</h3>
<p>Subject to the terms of this Agreement and payment of applicable license fees, TalmeVan grants Licensee a non-exclusive, non-transferable license to:</p>
<ul>
<li>Install and use the Software on Microsoft Azure infrastructure owned or controlled by Licensee</li>
<li>Allow Authorized Users to access and use the Software for internal business purposes</li>
<li>Make reasonable backup copies of the Software for archival purposes</li>
</ul>

<h3>3. LICENSE RESTRICTIONS</h3>
<p>Licensee shall NOT:</p>
<ul>
<li>Sublicense, sell, rent, lease, or otherwise transfer the Software to third parties</li>
<li>Modify, adapt, translate, reverse engineer, decompile, or disassemble the Software</li>
<li>Remove or alter any proprietary notices, labels, or marks on the Software</li>
<li>Use the Software to provide services to third parties (e.g., as a service bureau or managed service provider) without prior written consent from TalmeVan</li>
<li>Circumvent or disable any license validation mechanisms</li>
</ul>

<h3>4. DEVICE LICENSING</h3>
<p>The Software is licensed based on the number of managed devices in Licensee's Microsoft Intune environment. Licensee must maintain a valid license covering the actual number of managed devices. TalmeVan reserves the right to audit device counts periodically.</p>

<h3>5. DATA AND PRIVACY</h3>
<p>The Software operates within Licensee's Azure environment. All data remains under Licensee's control and within their Azure tenant. The Software may collect:</p>
<ul>
<li>License validation data (tenant ID, device counts)</li>
<li>Anonymous usage telemetry (feature usage, error reports)</li>
</ul>
<p>No personally identifiable information (PII) or business data is transmitted to TalmeVan except as required for license validation.</p>

<h3>6. INTELLECTUAL PROPERTY</h3>
<p>The Software, including all copies, modifications, and derivative works, is the exclusive property of TalmeVan. This Agreement does not transfer any ownership rights to Licensee. All rights not expressly granted herein are reserved by TalmeVan.</p>

<h3>7. WARRANTY DISCLAIMER</h3>
<p>THE SOFTWARE IS PROVIDED ""AS IS"" WITHOUT WARRANTY OF ANY KIND. TALMEVAN DISCLAIMS ALL WARRANTIES, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, AND NON-INFRINGEMENT. TALMEVAN DOES NOT WARRANT THAT THE SOFTWARE WILL BE ERROR-FREE OR UNINTERRUPTED.</p>

<h3>8. LIMITATION OF LIABILITY</h3>
<p>IN NO EVENT SHALL TALMEVAN BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, OR PUNITIVE DAMAGES, INCLUDING BUT NOT LIMITED TO LOSS OF PROFITS, DATA, OR BUSINESS OPPORTUNITIES, REGARDLESS OF WHETHER TALMEVAN WAS ADVISED OF THE POSSIBILITY OF SUCH DAMAGES. TALMEVAN' TOTAL LIABILITY SHALL NOT EXCEED THE LICENSE FEES PAID BY LICENSEE IN THE TWELVE (12) MONTHS PRECEDING THE CLAIM.</p>

<h3>9. TERM AND TERMINATION</h3>
<p>This Agreement is effective until terminated. TalmeVan may terminate this Agreement immediately if Licensee breaches any term. Upon termination:</p>
<ul>
<li>All license rights granted herein cease immediately</li>
<li>Licensee must uninstall and destroy all copies of the Software</li>
<li>Sections 6, 7, 8, and 10 shall survive termination</li>
</ul>

<h3>10. GENERAL PROVISIONS</h3>
<p><strong>Governing Law:</strong> This Agreement shall be governed by the laws of the State of [State], without regard to conflict of law principles.</p>
<p><strong>Entire Agreement:</strong> This Agreement constitutes the entire agreement between the parties regarding the Software and supersedes all prior agreements and understandings.</p>
<p><strong>Severability:</strong> If any provision of this Agreement is found unenforceable, the remaining provisions shall continue in effect.</p>
<p><strong>Updates:</strong> TalmeVan may update this Agreement from time to time. Continued use of the Software after notification of changes constitutes acceptance of the updated terms.</p>

<h3>11. SUPPORT AND UPDATES</h3>
<p>During the license term, TalmeVan will provide:</p>
<ul>
<li>Access to software updates and bug fixes</li>
<li>Technical support via email and documentation</li>
<li>Access to online knowledge base and community forums</li>
</ul>
<p>Support response times and service levels depend on the license tier purchased.</p>

<h3>12. CONTACT INFORMATION</h3>
<p>For questions regarding this Agreement or the Software, contact TalmeVan at support@portal-vendor.example.</p>

<hr />
<p><em>By accepting this Agreement, you confirm that you have the authority to bind your organization to these terms and that you have read, understood, and agree to be bound by this End User License Agreement.</em></p>
";
    }
}
