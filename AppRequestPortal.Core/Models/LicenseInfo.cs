/*
 * Holds license state as plain settable properties with no logic: enablement, status text, type,
 * validity dates, licensed versus current device counts, and tenant authorization.
 */
using System;

namespace AppRequestPortal.Core.Models
{
    public class LicenseInfo
    {
        public int Id { get; set; } = 1;
        public bool Enabled { get; set; }
        /// <summary>
        /// Starts as "unknown" until another value is assigned.
        /// </summary>
        public string Status { get; set; } = "unknown";
        public string? LicenseType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? LicensedDeviceCount { get; set; }
        public int CurrentDeviceCount { get; set; }
        /// <summary>
        /// Defaults to true, so a new instance reports being within the limit until set otherwise.
        /// </summary>
        public bool IsWithinDeviceLimit { get; set; } = true;
        public string? AuthorizedTenants { get; set; }
        public string? TenantId { get; set; }
        public bool IsTenantAuthorized { get; set; }
        public DateTime? LastValidated { get; set; }
        public DateTime? LastDeviceCountUpdate { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ApiKey { get; set; }
    }
}
