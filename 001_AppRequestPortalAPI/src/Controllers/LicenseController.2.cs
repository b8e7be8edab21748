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
}
