using System;
using Newtonsoft.Json;

namespace PriviRo
{
    /// <summary>
    /// The bits that must survive app restarts.
    /// </summary>
    public class CachedLicenseData
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime AccessTokenExpiresAt { get; set; }
        public DateTime RefreshTokenExpiresAt { get; set; }

        /// <summary>
        /// Ignore omits default values from the JSON, so an unset NextRetryAt reads back as
        /// DateTime.MinValue, which RefreshDueAt treats as "no retry time".
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime NextRetryAt { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int NetworkFailureCount { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string LastValidationError { get; set; }

        /// <summary>
        /// DateTime.MinValue means never verified online; RefreshDueAt then falls back to
        /// NextRetryAt.
        /// </summary>
        public DateTime LastVerifiedAt { get; set; }
        public string DeviceFingerprint { get; set; }
        public LicenseInfo LicenseInfo { get; set; }

        // Updated on validate; used to detect the local clock being set back.
        public DateTime LastSeenAt { get; set; }

        /// <summary>
        /// Which product this cached record belongs to.
        /// </summary>
        public string Product { get; set; }

        public string Checksum { get; set; }
    }
}
