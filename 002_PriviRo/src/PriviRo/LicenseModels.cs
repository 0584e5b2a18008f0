/*
 * Data carriers: license details returned by the server and cached with the record, and the
 * payload sent on activation.
 */
using System;

namespace PriviRo
{
    public class LicenseInfo
    {
        public string LicenseKey { get; set; }
        public LicenseType Type { get; set; }
        public LicenseStatus Status { get; set; }
        /// <summary>
        /// A null value compares false in LicenseManager's expiry checks, so it never counts as
        /// expired.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        public int DaysRemaining { get; set; }

        public bool IsExpiringSoon { get; set; }
    }

    public class ActivationRequest
    {
        public string LicenseKey { get; set; }
        public string DeviceFingerprint { get; set; }
        public string DeviceName { get; set; }
        public long Timestamp { get; set; }
        public string Nonce { get; set; }
        public string Signature { get; set; }
    }
}
