/*
 * Defines the data shapes for license activation, token refresh and device unbinding. The
 * responses carry tokens, expiry times, license details and error codes, and the requests carry a
 * refresh token with a timestamp, nonce and signature. A validation result type offers shared
 * preset instances for common outcomes, and a constants class holds the product name and server
 * address.
 */
using System;

namespace PriviRo
{
    public class ActivationResponse
    {
        public string Product { get; set; }

        public bool Success { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// Both expiry times are nullable, so a missing value stays null instead of defaulting to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? AccessTokenExpiresAt { get; set; }

        public DateTime? RefreshTokenExpiresAt { get; set; }

        public LicenseInfo LicenseInfo { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The rebind counters are nullable, so a missing count can be told apart from zero.
        /// </summary>
        public int? DailyRebindUsed { get; set; }

        public int? DailyRebindRemaining { get; set; }
    }

    public class RefreshTokenRequest
    {
        public string RefreshToken { get; set; }

        public string DeviceFingerprint { get; set; }

        public long Timestamp { get; set; }

        public string Nonce { get; set; }

        public string Signature { get; set; }
    }

    public class RefreshTokenResponse
    {
        public string Product { get; set; }

        public LicenseInfo LicenseInfo { get; set; }

        public bool Success { get; set; }

        public string AccessToken { get; set; }

        public DateTime? AccessTokenExpiresAt { get; set; }

        public DateTime? RefreshTokenExpiresAt { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    public class UnbindDeviceRequest
    {
        public string RefreshToken { get; set; }

        public long Timestamp { get; set; }

        public string Nonce { get; set; }

        public string Signature { get; set; }

        public string LicenseKey { get; set; }

        public string DeviceFingerprint { get; set; }
    }

    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }

        public bool IsOfflineMode { get; set; }

        public string Message { get; set; }

        public string ErrorCode { get; set; }

        public LicenseInfo LicenseInfo { get; set; }

        /// <summary>
        /// Each preset is one shared static instance with settable properties, so a change to any
        /// of its properties is seen by every reader of that field.
        /// </summary>
        public static readonly LicenseValidationResult Valid = new LicenseValidationResult { IsValid = true };
        /// <summary>
        /// Named(nameof(InvalidKey)) yields ErrorCode "InvalidKey" with IsValid false and Message
        /// null; the other presets follow the same pattern with their own names.
        /// </summary>
        public static readonly LicenseValidationResult InvalidKey = Named(nameof(InvalidKey));
        public static readonly LicenseValidationResult Expired = Named(nameof(Expired));
        public static readonly LicenseValidationResult NotActivated = Named(nameof(NotActivated));
        public static readonly LicenseValidationResult NetworkError = Named(nameof(NetworkError));
        public static readonly LicenseValidationResult RateLimited = Named(nameof(RateLimited));
        public static readonly LicenseValidationResult ClockRegression = Named(nameof(ClockRegression));
        public static readonly LicenseValidationResult DeviceMismatch = Named(nameof(DeviceMismatch));

        /// <summary>
        /// Sets only ErrorCode, so IsValid keeps its default of false and Message and LicenseInfo
        /// stay null.
        /// </summary>
        private static LicenseValidationResult Named(string code) => new LicenseValidationResult { ErrorCode = code };
    }
}

namespace Markers
{
    /// <summary>
    /// Being const, these values are copied into each place that uses them when that code is
    /// compiled.
    /// </summary>
    internal static class LicenseSettings
    {
        public const string ProductName = "PriviRo";
        public const string LicenseServerUrl = "https://license2.product-vendor.example";
    }
}
