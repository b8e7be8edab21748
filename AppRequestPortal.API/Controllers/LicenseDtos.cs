namespace AppRequestPortal.API.Controllers
{
    /// <summary>
    /// Response model describing the current license status
    /// </summary>
    public record LicenseValidationResultDto
    {
        /// <summary>
        /// Flags are independent; nothing here keeps IsValid consistent with the others.
        /// </summary>
        public bool IsValid { get; init; }
        public bool IsExpired { get; init; }
        public bool IsOverDeviceLimit { get; init; }
        public bool IsInDeviceGracePeriod { get; init; }
        public bool IsTenantUnauthorized { get; init; }
        public string? Message { get; init; }
        public int? DaysUntilExpiration { get; init; }
        public int? DevicesOverLimit { get; init; }
    }

    /// <summary>
    /// Request model for API key operations
    /// </summary>
    public record SaveApiKeyRequest
    {
        /// <summary>
        /// Defaults to empty, so a body without the key binds to an empty string, not null.
        /// </summary>
        public string ApiKey { get; init; } = string.Empty;
    }

    /// <summary>
    /// What any visitor may see of the licence: whether the portal operates, and why not
    /// </summary>
    public record PublicLicenseStatusDto
    {
        public bool IsOperational { get; init; }
        public string? Message { get; init; }
        public int? DaysUntilExpiration { get; init; }
        public bool IsInDeviceGracePeriod { get; init; }
        public int? DevicesOverLimit { get; init; }
    }

    /// <summary>
    /// The stored licence record with its current validation, for admins
    /// </summary>
    public record LicenseInfoDto
    {
        public string Status { get; init; } = string.Empty;
        public bool Enabled { get; init; }
        public string? LicenseType { get; init; }
        public DateTime? StartDate { get; init; }
        public DateTime? EndDate { get; init; }
        public int? LicensedDeviceCount { get; init; }
        public int CurrentDeviceCount { get; init; }
        public bool IsTenantAuthorized { get; init; }
        public bool IsWithinDeviceLimit { get; init; }
        public DateTime? LastValidated { get; init; }
        public DateTime? LastDeviceCountUpdate { get; init; }
        public string? ErrorMessage { get; init; }
        public LicenseValidationResultDto? ValidationResult { get; init; }
    }
}
