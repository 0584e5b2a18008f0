/*
 * Drives licensing through an injected storage and client. Activation exchanges a key for access
 * and refresh tokens and saves them. Validation reloads the saved record and decides from the
 * clock and the device whether it still holds or needs an online refresh. Deactivation unbinds the
 * device and deletes the record. Each public operation holds one semaphore, so they run one at a
 * time against the shared in-memory record. The clock and fingerprint are injected functions, so
 * time and device identity can be controlled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRo
{
    /// <summary>
    /// Core state machine for licensing: activate, validate, cache, and deactivate.
    /// Pure business logic — no Rhino API dependencies, so it's testable outside Rhino.
    /// </summary>
    public sealed partial class LicenseManager
    {
        private readonly ILicenseStorage _storage;
        private readonly ILicenseClient _client;
        private readonly Func<DateTime> _clock;
        private readonly Func<string> _fingerprint;
        /// <summary>
        /// Capacity one, so it acts as an async lock; RefreshAsync takes no lock itself and relies
        /// on ValidateAsync already holding this one.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Replaced on activate and reloaded from storage on each validate and deactivate, so the
        /// stored copy wins over earlier in-memory state.
        /// </summary>
        private CachedLicenseData _cached;

        public LicenseManager(
            ILicenseStorage storage,
            ILicenseClient client,
            Func<string> fingerprint,
            Func<DateTime> clock = null)
        {
            _storage = storage;
            _client = client;
            _fingerprint = fingerprint;
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public LicenseInfo CurrentLicense => _cached?.LicenseInfo;

        /// <summary>
        /// Reads only the in-memory record, which stays null until an activate or validate call has
        /// filled it.
        /// </summary>
        public bool IsActivated => _cached != null && !string.IsNullOrEmpty(_cached.AccessToken);

        public async Task<LicenseValidationResult> ActivateAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return Fail(LicenseValidationResult.InvalidKey, "License key is empty.");

            // The empty-key check runs before the lock is taken, so a blank key returns at once
            // without waiting.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var fp = _fingerprint();
                // The key is trimmed and upper-cased, so " ab-12 " and "AB-12" are sent
                // identically.
                var response = await _client.ActivateAsync(new ActivationRequest
                {
                    LicenseKey = key.Trim().ToUpperInvariant(),
                    DeviceFingerprint = fp,
                    DeviceName = Environment.MachineName,
                }).ConfigureAwait(false);

                // On a null or unsuccessful response the previous record, in memory and in
                // storage, is left unchanged.
                if (response == null || !response.Success)
                    return Fail(LicenseValidationResult.InvalidKey, response?.ErrorMessage);

                var now = _clock();
                _cached = new CachedLicenseData
                {
                    AccessToken = response.AccessToken,
                    RefreshToken = response.RefreshToken,
                    AccessTokenExpiresAt = response.AccessTokenExpiresAt.GetValueOrDefault(),
                    RefreshTokenExpiresAt = response.RefreshTokenExpiresAt.GetValueOrDefault(),
                    LastVerifiedAt = now,
                    LastSeenAt = now,
                    DeviceFingerprint = fp,
                    LicenseInfo = response.LicenseInfo,
                };
                _storage.SaveLicenseData(_cached);

                // An already-expired license is still cached and saved but reported as Expired; a
                // null ExpiresAt compares false and yields Valid.
                return response.LicenseInfo?.ExpiresAt <= now
                    ? LicenseValidationResult.Expired
                    : LicenseValidationResult.Valid;
            }
            catch (LicenseNetworkException ex)
            {
                // Only LicenseNetworkException is mapped here; any other exception propagates
                // after the finally releases the lock.
                return Fail(LicenseValidationResult.NetworkError, ex.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<LicenseValidationResult> ValidateAsync(bool forceOnline = false)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                _cached = _storage.LoadLicenseData();
            if (_cached == null || string.IsNullOrEmpty(_cached.AccessToken))
                    return LicenseValidationResult.NotActivated;

                var now = _clock();

                // Clock regression: the local clock is earlier than the last time we saw it.
                if (now < _cached.LastSeenAt.AddMinutes(-5))
                {
                    // The record is saved without advancing LastSeenAt, so the check keeps failing
                    // until the clock catches up. With five minutes of tolerance, last seen 10:00
                    // allows 09:56 but rejects 09:54.
                    _storage.SaveLicenseData(_cached);
                    return Fail(LicenseValidationResult.ClockRegression);
                }
                _cached.LastSeenAt = now;

                // The fingerprint comparison ignores case.
                var deviceChanged = !string.Equals(
                    _cached.DeviceFingerprint, _fingerprint(), StringComparison.OrdinalIgnoreCase);
                if (deviceChanged)
                {
                    _storage.SaveLicenseData(_cached);
                    return Fail(LicenseValidationResult.DeviceMismatch);
                }

                // An online refresh is triggered by any of three things: an expired access token,
                // a due or forced check, or a passed license expiry.
                var accessTokenExpired = now >= _cached.AccessTokenExpiresAt;
                var onlineDue = forceOnline || now >= RefreshDueAt(_cached);
                if (accessTokenExpired || onlineDue || _cached.LicenseInfo?.ExpiresAt <= now)
                {
                    var refreshed = await RefreshAsync().ConfigureAwait(false);
                    // Offline grace: if the token was valid before the attempt and only the
                    // network or rate limit failed, the clock is reread and Valid is returned
                    // while the token and license are still unexpired.
                    if (!accessTokenExpired && (refreshed == LicenseValidationResult.NetworkError || refreshed == LicenseValidationResult.RateLimited))
                    {
                        now = _clock();
                        _cached.LastSeenAt = now;
                        if (now < _cached.AccessTokenExpiresAt && !(_cached.LicenseInfo?.ExpiresAt <= now))
                        {
                            _storage.SaveLicenseData(_cached);
                            return LicenseValidationResult.Valid;
                        }
                    }

                    // Saving here also persists tokens from a successful refresh and the new
                    // LastSeenAt, even when the result is a failure.
                    _storage.SaveLicenseData(_cached);
                    return refreshed;
                }

                _storage.SaveLicenseData(_cached);
                return LicenseValidationResult.Valid;
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<bool> DeactivateAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                _cached = _storage.LoadLicenseData();
                if (_cached != null)
                {
                    // Any unbind failure is swallowed; the local record is deleted regardless and
                    // true is always returned.
                    try { await _client.UnbindAsync(_cached.AccessToken).ConfigureAwait(false); } catch { /* best effort */ }
                }
                _storage.DeleteLicenseData();
                _cached = null;
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }

        // Trades the refresh token for a new access token; the refresh token itself is kept.
        private async Task<LicenseValidationResult> RefreshAsync()
        {
            RefreshTokenResponse response;
            try
            {
                // Reads _cached directly, so the caller must have loaded a non-null record first,
                // as ValidateAsync does.
                response = await _client.RefreshAsync(_cached.RefreshToken).ConfigureAwait(false);
            }
            catch (LicenseNetworkException ex)
            {
                return Fail(LicenseValidationResult.NetworkError, ex.Message);
            }

            // A failure carrying the rate-limit error code maps to RateLimited; every other
            // failure, including a null response, maps to InvalidKey.
            if (response == null || !response.Success)
                return response?.ErrorCode == LicenseValidationResult.RateLimited.ErrorCode
                    ? Fail(LicenseValidationResult.RateLimited, response.ErrorMessage)
                    : Fail(LicenseValidationResult.InvalidKey, response?.ErrorMessage);

            var now = _clock();
            _cached.AccessToken = response.AccessToken;
            // A missing expiry becomes DateTime.MinValue, which ValidateAsync then treats as
            // already expired.
            _cached.AccessTokenExpiresAt = response.AccessTokenExpiresAt.GetValueOrDefault();
            // When the response omits the refresh expiry or the license info, the cached values
            // are kept.
            _cached.RefreshTokenExpiresAt = response.RefreshTokenExpiresAt ?? _cached.RefreshTokenExpiresAt;
            _cached.LicenseInfo = response.LicenseInfo ?? _cached.LicenseInfo;
            _cached.LastVerifiedAt = now;

            return _cached.LicenseInfo?.ExpiresAt <= now
                ? LicenseValidationResult.Expired
                : LicenseValidationResult.Valid;
        }

        /// <summary>
        /// Picks the next online check time. It is 24 hours after the last verification, else
        /// NextRetryAt, else the access-token expiry, else 24 hours from now. The result is then
        /// capped at the access-token expiry when one is set. Example: verified 08:00 and token
        /// expiring 20:00 gives 20:00, not the next day's 08:00.
        /// </summary>
        public static DateTime RefreshDueAt(CachedLicenseData data)
        {
            var lastVerifiedAt = data.LastVerifiedAt;
            var hasOnlineRefreshTime = lastVerifiedAt != DateTime.MinValue;
            var scheduledAt = hasOnlineRefreshTime ? lastVerifiedAt.AddHours(24) : data.NextRetryAt;
            if (scheduledAt == DateTime.MinValue)
                scheduledAt = data.AccessTokenExpiresAt > DateTime.MinValue
                    ? data.AccessTokenExpiresAt
                    : DateTime.UtcNow.AddHours(24);

            return scheduledAt > data.AccessTokenExpiresAt && data.AccessTokenExpiresAt != DateTime.MinValue
                ? data.AccessTokenExpiresAt
                : scheduledAt;
        }

        private static LicenseValidationResult Fail(LicenseValidationResult c, string message = null)
        {
            return c;
        }
    }
}
