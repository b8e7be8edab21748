/*
 * Serves an HTTP API for versioned terms of service. Any signed-in caller can read the active
 * version, check whether they have accepted it, and record an acceptance. Admin callers can list,
 * create, edit, publish and delete versions, and page through acceptance records. Admin status is
 * decided on each request by IsAdminAsync, which combines a configured group id with a directory
 * lookup on the caller's object id from claims. Versions start as inactive drafts, and publishing
 * one clears the active flag on the others. Acceptances are matched on both version id and user
 * id, so a newly published required version reports acceptance as needed again until each user
 * accepts it.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AppRequestPortal.Core.Interfaces;
using AppRequestPortal.Core.Models;
using AppRequestPortal.Infrastructure.Data;
using System.Security.Claims;

namespace AppRequestPortal.API.Controllers
{
    /// <summary>
    /// Data Transfer Objects for Terms of Service API
    /// </summary>
    public class TermsOfServiceDto
    {
        public string Id { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string? ChangesSummary { get; set; }
        /// <summary>
        /// The user-facing endpoints never set this, so it reads false in their responses even
        /// though they only return active rows.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// This is non-nullable, so responses that do not copy it carry the default DateTime value.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public DateTime? PublishedDate { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public string? ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// Only GetAllTerms fills this, from a count of the acceptance navigation; every other
        /// response leaves it at zero.
        /// </summary>
        public int AcceptanceCount { get; set; }
    }

    /// <summary>
    /// CreateTerms replaces a missing Version with "1.0" and a missing Title with "Terms of
    /// Service". Content must be non-blank. IsRequired is true when the JSON omits it.
    /// </summary>
    public class CreateTermsRequest
    {
        public string? Version { get; set; }
        public string? Title { get; set; }
        public string Content { get; set; } = string.Empty;
        public string? ChangesSummary { get; set; }
        public bool IsRequired { get; set; } = true;
    }

    /// <summary>
    /// Every field is nullable, and null means leave unchanged. Version, Title and Content are also
    /// skipped when blank. ChangesSummary is applied whenever it is non-null, so an empty string
    /// clears it.
    /// </summary>
    public class UpdateTermsRequest
    {
        public string? Version { get; set; }
        public string? Title { get; set; }
        public string? Content { get; set; }
        public string? ChangesSummary { get; set; }
        public bool? IsRequired { get; set; }
    }

    /// <summary>
    /// The attribute only requires an authenticated caller. Admin actions add their own group check
    /// at run time and answer 403 with a message, not through an authorization policy.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class TermsController : ControllerBase
    {
        private readonly AppDbContext _dbContext;
        private readonly IPortalSettingsService _settingsService;
        /// <summary>
        /// Used only to ask whether the caller belongs to the admin group.
        /// </summary>
        private readonly IAzureADService _azureADService;
        /// <summary>
        /// Read only as the fallback source for the admin group id when portal settings leave it
        /// empty.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ILogger<TermsController> _logger;

        public TermsController(
            AppDbContext dbContext,
            IPortalSettingsService settingsService,
            IAzureADService azureADService,
            IConfiguration configuration,
            ILogger<TermsController> logger)
        {
            _dbContext = dbContext;
            _settingsService = settingsService;
            _azureADService = azureADService;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Get the current user's ID from claims
        /// </summary>
        private string? GetUserId()
        {
            // The object id can arrive under the short "oid" name or the long schema URI,
            // depending on how incoming claims are mapped. NameIdentifier is the last resort. This
            // value keys acceptance records and the admin lookup, so changing the order can change
            // who a caller is taken to be.
            return User.FindFirstValue("oid")
                   ?? User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier")
                   ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
        }

        /// <summary>
        /// Get the current user's email from claims
        /// </summary>
        private string? GetUserEmail()
        {
            // The result is used only for logs and the audit fields CreatedBy, ModifiedBy and
            // UserEmail, never for identity checks.
            return User.FindFirstValue("preferred_username")
                   ?? User.FindFirstValue(ClaimTypes.Email)
                   ?? User.FindFirstValue(ClaimTypes.Upn);
        }

        /// <summary>
        /// Get the current user's display name from claims
        /// </summary>
        private string? GetUserDisplayName()
        {
            // Falls back to the login name, so a caller with no name claims gets their
            // preferred_username as display name.
            return User.FindFirstValue("name")
                   ?? User.FindFirstValue(ClaimTypes.Name)
                   ?? User.FindFirstValue("preferred_username");
        }

        /// <summary>
        /// Check if the current user is an admin by checking group membership
        /// </summary>
        private async Task<bool> IsAdminAsync()
        {
            var settings = await _settingsService.GetSettingsAsync();
            // A non-empty AdminGroupId in portal settings wins. Configuration is consulted only
            // when that setting is null or empty.
            var adminGroupId = string.IsNullOrEmpty(settings.AdminGroupId) ? _configuration["AppSettings:AdminGroupId"] : settings.AdminGroupId;

            if (string.IsNullOrEmpty(adminGroupId))
            {
                return false; // No admin group configured, nobody is an admin
            }

            // Membership is checked by object id, so a caller whose id cannot be read is treated
            // as a non-admin rather than rejected.
            var userId = GetUserId();
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            return await _azureADService.IsUserInGroupAsync(userId, adminGroupId);
        }

        /// <summary>
        /// Get the current active Terms of Service (user-facing)
        /// </summary>
        [HttpGet("current")]
        public async Task<IActionResult> GetCurrentTerms()
        {
            try
            {
                // There is no ordering, so the row returned is whichever active row the database
                // yields first. PublishTerms clears the other active flags so that there is one to
                // pick.
                var activeTerms = await _dbContext.TermsOfService
                    .Where(t => t.IsActive)
                    .Select(t => new TermsOfServiceDto
                    {
                        Id = t.Id,
                        Version = t.Version,
                        Title = t.Title,
                        Content = t.Content,
                        ChangesSummary = t.ChangesSummary,
                        PublishedDate = t.PublishedDate,
                        IsRequired = t.IsRequired
                    })
                    .FirstOrDefaultAsync();

                if (activeTerms == null)
                {
                    // Having no active terms is a normal 200 answer with exists false rather than
                    // a 404, so clients branch on the flag.
                    return Ok(new { exists = false });
                }

                return Ok(new { exists = true, terms = activeTerms });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving current Terms of Service");
                return StatusCode(500, new { message = "Error retrieving Terms of Service" });
            }
        }

        /// <summary>
        /// Check if the current user has accepted the active Terms of Service
        /// </summary>
        [HttpGet("status")]
        public async Task<IActionResult> GetAcceptanceStatus()
        {
            try
            {
                var userId = GetUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized(new { message = "Unable to determine user identity" });
                }

                // The full entity is loaded because its Id drives the acceptance query and its
                // IsRequired feeds the result.
                var activeTos = await _dbContext.TermsOfService
                    .Where(t => t.IsActive)
                    .FirstOrDefaultAsync();

                if (activeTos == null)
                {
                    return Ok(new { requiresAcceptance = false, hasActiveTerms = false });
                }

                // An acceptance counts only for this exact version id, so having accepted an older
                // version does not satisfy the check.
                var hasAccepted = await _dbContext.TermsAcceptances
                    .AnyAsync(a => a.TermsOfServiceId == activeTos.Id && a.UserId == userId);

                return Ok(new
                {
                    requiresAcceptance = !hasAccepted && activeTos.IsRequired,
                    hasActiveTerms = true,
                    hasAccepted = hasAccepted,
                    currentTerms = new TermsOfServiceDto
                    {
                        Id = activeTos.Id,
                        Version = activeTos.Version,
                        Title = activeTos.Title,
                        Content = activeTos.Content,
                        ChangesSummary = activeTos.ChangesSummary,
                        PublishedDate = activeTos.PublishedDate,
                        IsRequired = activeTos.IsRequired
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking Terms of Service acceptance status");
                return StatusCode(500, new { message = "Error checking acceptance status" });
            }
        }

        /// <summary>
        /// Accept the current active Terms of Service
        /// </summary>
        [HttpPost("accept")]
        public async Task<IActionResult> AcceptTerms()
        {
            try
            {
                // The email and name claims may be null. Only a missing id stops the request.
                var userId = GetUserId();
                var userEmail = GetUserEmail();
                var userDisplayName = GetUserDisplayName();

                if (string.IsNullOrEmpty(userId))
                {
                    return Unauthorized(new { message = "Unable to determine user identity" });
                }

                var activeTos = await _dbContext.TermsOfService
                    .Where(t => t.IsActive)
                    .FirstOrDefaultAsync();

                if (activeTos == null)
                {
                    return BadRequest(new { message = "No active Terms of Service to accept" });
                }

                // Check if already accepted
                var existingAcceptance = await _dbContext.TermsAcceptances
                    .FirstOrDefaultAsync(a => a.TermsOfServiceId == activeTos.Id && a.UserId == userId);

                // Repeat calls are idempotent: they return the original acceptance date and write
                // nothing new.
                if (existingAcceptance != null)
                {
                    return Ok(new { message = "Terms already accepted", acceptedDate = existingAcceptance.AcceptedDate });
                }

                // A missing email claim is stored as "Unknown", while a missing display name stays
                // null. IpAddress is the peer address of the connection as the server sees it.
                var acceptance = new TermsAcceptance
                {
                    TermsOfServiceId = activeTos.Id,
                    UserId = userId,
                    UserEmail = userEmail ?? "Unknown",
                    UserDisplayName = userDisplayName,
                    AcceptedDate = DateTime.UtcNow,
                    IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                    UserAgent = Request.Headers.UserAgent.FirstOrDefault()
                };

                _dbContext.TermsAcceptances.Add(acceptance);
                // Nothing is persisted until this call succeeds, and a failure falls to the catch
                // block as a 500.
                await _dbContext.SaveChangesAsync();

                _logger.LogInformation(
                    "User {UserEmail} accepted Terms of Service version {Version}",
                    userEmail, activeTos.Version);

                return Ok(new { message = "Terms accepted successfully", acceptedDate = acceptance.AcceptedDate });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error accepting Terms of Service");
                return StatusCode(500, new { message = "Error accepting Terms of Service" });
            }
        }

        /// <summary>
        /// Get all Terms of Service versions (admin)
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAllTerms()
        {
            // The admin check runs before the try block, so an exception from the settings or
            // directory call is not turned into this action's 500 message.
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            try
            {
                // Newest drafts come first by CreatedDate. The Count inside the projection is
                // translated into a per-row count query rather than loading the acceptances.
                var terms = await _dbContext.TermsOfService
                    .OrderByDescending(t => t.CreatedDate)
                    .Select(t => new TermsOfServiceDto
                    {
                        Id = t.Id,
                        Version = t.Version,
                        Title = t.Title,
                        Content = t.Content,
                        ChangesSummary = t.ChangesSummary,
                        IsActive = t.IsActive,
                        CreatedDate = t.CreatedDate,
                        PublishedDate = t.PublishedDate,
                        CreatedBy = t.CreatedBy,
                        ModifiedBy = t.ModifiedBy,
                        ModifiedDate = t.ModifiedDate,
                        IsRequired = t.IsRequired,
                        AcceptanceCount = t.Acceptances.Count
                    })
                    .ToListAsync();

                return Ok(terms);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all Terms of Service");
                return StatusCode(500, new { message = "Error retrieving Terms of Service" });
            }
        }

        /// <summary>
        /// Create a new draft Terms of Service (admin)
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateTerms([FromBody] CreateTermsRequest request)
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            try
            {
                // Only Content is validated, because Version and Title have defaults below.
                if (string.IsNullOrWhiteSpace(request.Content))
                {
                    return BadRequest(new { message = "Terms content is required" });
                }

                var userEmail = GetUserEmail();

                // New versions are always created inactive and only become visible to users
                // through PublishTerms. CreatedBy may be null when no email claim is present.
                var terms = new TermsOfService
                {
                    Version = request.Version ?? "1.0",
                    Title = request.Title ?? "Terms of Service",
                    Content = request.Content,
                    ChangesSummary = request.ChangesSummary,
                    IsActive = false,
                    IsRequired = request.IsRequired,
                    CreatedDate = DateTime.UtcNow,
                    CreatedBy = userEmail
                };

                _dbContext.TermsOfService.Add(terms);
                await _dbContext.SaveChangesAsync();

                _logger.LogInformation(
                    "User {UserEmail} created Terms of Service version {Version}",
                    userEmail, terms.Version);

                // The response leaves PublishedDate, the Modified fields and AcceptanceCount
                // unset, since a fresh draft has none of them.
                return Ok(new TermsOfServiceDto
                {
                    Id = terms.Id,
                    Version = terms.Version,
                    Title = terms.Title,
                    Content = terms.Content,
                    ChangesSummary = terms.ChangesSummary,
                    IsActive = terms.IsActive,
                    CreatedDate = terms.CreatedDate,
                    CreatedBy = terms.CreatedBy,
                    IsRequired = terms.IsRequired
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating Terms of Service");
                return StatusCode(500, new { message = "Error creating Terms of Service" });
            }
        }

        /// <summary>
        /// Update an existing Terms of Service (admin only for drafts)
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateTerms(string id, [FromBody] UpdateTermsRequest request)
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            try
            {
                // FindAsync looks up the primary key and can return an entity already tracked by
                // this context without a query.
                var terms = await _dbContext.TermsOfService.FindAsync(id);
                if (terms == null)
                {
                    return NotFound(new { message = "Terms of Service not found" });
                }

                // Only the currently active version is locked. A version that was published and
                // later superseded is inactive again, so this check lets it be edited.
                if (terms.IsActive)
                {
                    return BadRequest(new { message = "Cannot edit active Terms of Service. Create a new version instead." });
                }

                var userEmail = GetUserEmail();

                // Blank strings are treated like omitted fields for the required text columns, so
                // they can never be set to empty here.
                if (!string.IsNullOrWhiteSpace(request.Version))
                    terms.Version = request.Version;
                if (!string.IsNullOrWhiteSpace(request.Title))
                    terms.Title = request.Title;
                if (!string.IsNullOrWhiteSpace(request.Content))
                    terms.Content = request.Content;
                if (request.ChangesSummary != null)
                    terms.ChangesSummary = request.ChangesSummary;
                if (request.IsRequired.HasValue)
                    terms.IsRequired = request.IsRequired.Value;

                // The modification stamp is written even when the request changed no field.
                terms.ModifiedDate = DateTime.UtcNow;
                terms.ModifiedBy = userEmail;

                await _dbContext.SaveChangesAsync();

                _logger.LogInformation(
                    "User {UserEmail} updated Terms of Service version {Version}",
                    userEmail, terms.Version);

                return Ok(new TermsOfServiceDto
                {
                    Id = terms.Id,
                    Version = terms.Version,
                    Title = terms.Title,
                    Content = terms.Content,
                    ChangesSummary = terms.ChangesSummary,
                    IsActive = terms.IsActive,
                    CreatedDate = terms.CreatedDate,
                    PublishedDate = terms.PublishedDate,
                    CreatedBy = terms.CreatedBy,
                    ModifiedBy = terms.ModifiedBy,
                    ModifiedDate = terms.ModifiedDate,
                    IsRequired = terms.IsRequired
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Terms of Service {Id}", id);
                return StatusCode(500, new { message = "Error updating Terms of Service" });
            }
        }

        /// <summary>
        /// Publish a Terms of Service version, making it the only active one (admin)
        /// </summary>
        [HttpPost("{id}/publish")]
        public async Task<IActionResult> PublishTerms(string id)
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            try
            {
                // The version is not checked for being active already, so republishing an active
                // version just refreshes its dates.
                var terms = await _dbContext.TermsOfService.FindAsync(id);
                if (terms == null)
                {
                    return NotFound(new { message = "Terms of Service not found" });
                }

                var userEmail = GetUserEmail();

                // Every other active row is loaded and deactivated. Because they are tracked,
                // their change is saved together with the activation below in one SaveChanges
                // call.
                foreach (var active in await _dbContext.TermsOfService.Where(t => t.IsActive && t.Id != id).ToListAsync())
                {
                    active.IsActive = false;
                }

                terms.IsActive = true;
                // PublishedDate is overwritten on every publish, so it records the latest
                // publication rather than the first.
                terms.PublishedDate = DateTime.UtcNow;
                terms.ModifiedDate = DateTime.UtcNow;
                terms.ModifiedBy = userEmail;

                await _dbContext.SaveChangesAsync();

                _logger.LogInformation(
                    "User {UserEmail} published Terms of Service version {Version}",
                    userEmail, terms.Version);

                return Ok(new { message = "Terms of Service published", publishedDate = terms.PublishedDate });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error publishing Terms of Service {Id}", id);
                return StatusCode(500, new { message = "Error publishing Terms of Service" });
            }
        }

        /// <summary>
        /// Delete a Terms of Service version (admin, only for inactive versions without acceptances)
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteTerms(string id)
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            try
            {
                // Include loads the acceptances so that the Any check below sees the stored rows.
                // Without it the collection would not be loaded from the database.
                var terms = await _dbContext.TermsOfService
                    .Include(t => t.Acceptances)
                    .FirstOrDefaultAsync(t => t.Id == id);

                if (terms == null)
                {
                    return NotFound(new { message = "Terms of Service not found" });
                }

                // Both guards must pass before removal: the version is inactive, and no user has
                // accepted it.
                if (terms.IsActive)
                {
                    return BadRequest(new { message = "Cannot delete active Terms of Service. Activate a different version first." });
                }

                if (terms.Acceptances.Any())
                {
                    return BadRequest(new { message = "Cannot delete Terms of Service with existing acceptances. This version has been accepted by users." });
                }

                _dbContext.TermsOfService.Remove(terms);
                await _dbContext.SaveChangesAsync();

                // The email is read after the delete only for the log line. terms.Version is still
                // readable from the removed entity in memory.
                var userEmail = GetUserEmail();
                _logger.LogInformation(
                    "User {UserEmail} deleted Terms of Service version {Version}",
                    userEmail, terms.Version);

                return Ok(new { message = "Terms of Service deleted" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting Terms of Service {Id}", id);
                return StatusCode(500, new { message = "Error deleting Terms of Service" });
            }
        }

        /// <summary>
        /// Get acceptance details for a Terms of Service version (admin)
        /// </summary>
        [HttpGet("{id}/acceptances")]
        public async Task<IActionResult> GetAcceptances(
            string id,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            var isAdmin = await IsAdminAsync();
            if (!isAdmin)
            {
                return StatusCode(403, new { message = "Admin access required" });
            }

            try
            {
                // Checking existence first makes an unknown id a 404 instead of an empty page.
                var terms = await _dbContext.TermsOfService.FindAsync(id);
                if (terms == null)
                {
                    return NotFound(new { message = "Terms of Service not found" });
                }

                // The total is counted in a separate query so the page metadata covers all
                // records, not just this page.
                var totalCount = await _dbContext.TermsAcceptances
                    .Where(a => a.TermsOfServiceId == id)
                    .CountAsync();

                var acceptances = await _dbContext.TermsAcceptances
                    .Where(a => a.TermsOfServiceId == id)
                    .OrderByDescending(a => a.AcceptedDate)
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .Select(a => new
                    {
                        Id = a.Id,
                        UserId = a.UserId,
                        UserEmail = a.UserEmail,
                        UserDisplayName = a.UserDisplayName,
                        AcceptedDate = a.AcceptedDate,
                        IpAddress = a.IpAddress
                    })
                    .ToListAsync();

                return Ok(new
                {
                    totalCount,
                    page,
                    pageSize,
                    totalPages = (int)Math.Ceiling(totalCount / (double)pageSize),
                    acceptances
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving acceptances for Terms of Service {Id}", id);
                return StatusCode(500, new { message = "Error retrieving acceptances" });
            }
        }
    }
}
