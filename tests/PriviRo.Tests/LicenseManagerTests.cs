/*
 * Drives the licence manager with in-memory storage, a server client that refuses everything, a
 * fixed device fingerprint and a frozen clock. Each test seeds a cached record through Store and
 * calls one manager method. It then checks the result code, the exact calls sent to the client and
 * what storage holds afterwards. RefreshDueAt is checked directly as a static schedule.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriviRo;
using Xunit;

namespace PriviRo.Tests
{
    public class LicenseManagerTests
    {
        /// <summary>
        /// Frozen clock for every manager; all stored times are offsets from it in hours.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        private sealed class MemoryStorage : ILicenseStorage
        {
            /// <summary>
            /// Null means nothing is cached; the manager reads and replaces this field.
            /// </summary>
            public CachedLicenseData Data;
            public CachedLicenseData LoadLicenseData() => Data;
            public void SaveLicenseData(CachedLicenseData data) => Data = data;
            public void DeleteLicenseData() => Data = null;
        }

        // Stands in for the licence server; it refuses every request.
        private sealed class RefusingClient : ILicenseClient
        {
            /// <summary>
            /// Selects how refresh fails: "unreachable" throws a network exception, and any other
            /// value is returned as the error code.
            /// </summary>
            public string RefreshMode = "refused";
            /// <summary>
            /// Each call is logged as its name plus its arguments, so tests can assert the exact
            /// sequence sent.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            /// <summary>
            /// Forwards with only the key set, so the logged fingerprint is empty on this path.
            /// </summary>
            public Task<ActivationResponse> ActivateAsync(string key) => ActivateAsync(new ActivationRequest { LicenseKey = key });

            public Task<ActivationResponse> ActivateAsync(ActivationRequest request)
            {
                Calls.Add("activate " + request.LicenseKey + " " + request.DeviceFingerprint);
                return Task.FromResult(new ActivationResponse { Success = false, ErrorMessage = "refused" });
            }

            public Task<RefreshTokenResponse> RefreshAsync(string token)
            {
                Calls.Add("refresh " + token);
                if (RefreshMode == "unreachable")
                    throw new LicenseNetworkException("unreachable");
                return Task.FromResult(new RefreshTokenResponse { Success = false, ErrorCode = RefreshMode });
            }

            public Task<bool> UnbindAsync(string token)
            {
                Calls.Add("unbind " + token);
                return Task.FromResult(false);
            }
        }

        private readonly MemoryStorage _storage = new MemoryStorage();
        private readonly RefusingClient _client = new RefusingClient();

        /// <summary>
        /// Every manager sees device "dev-1" and the frozen time.
        /// </summary>
        private LicenseManager Manager() => new LicenseManager(_storage, _client, () => "dev-1", () => Now);

        // A record left by an earlier activation; what it says decides which check refuses.
        private CachedLicenseData Store(double lastSeenHours = 0, string fingerprint = "dev-1",
            double accessExpiresHours = 10, double lastVerifiedHours = -1)
        {
            // The defaults describe a healthy record: seen now on dev-1, verified an hour ago,
            // with the access token valid for ten more hours. The same instance is stored and
            // returned.
            return _storage.Data = new CachedLicenseData
            {
                AccessToken = "access",
                RefreshToken = "refresh",
                AccessTokenExpiresAt = Now.AddHours(accessExpiresHours),
                LastVerifiedAt = Now.AddHours(lastVerifiedHours),
                LastSeenAt = Now.AddHours(lastSeenHours),
                DeviceFingerprint = fingerprint,
            };
        }

        [Theory]
        [InlineData(" abc-123 ", "activate ABC-123 dev-1")]
        [InlineData("   ", null)]
        public async Task Activate_is_refused_and_caches_nothing(string key, string? expectedCall)
        {
            var manager = Manager();

            // " abc-123 " reaches the server trimmed and upper-cased, together with the device
            // fingerprint, while a blank key is refused before any call. Both cases return the
            // shared InvalidKey instance.
            Assert.Same(LicenseValidationResult.InvalidKey, await manager.ActivateAsync(key));
            Assert.Equal(expectedCall == null ? new string[0] : new[] { expectedCall }, _client.Calls);
            Assert.Null(_storage.Data);
            Assert.False(manager.IsActivated);
        }

        [Theory]
        [InlineData(false, 0, "dev-1", "NotActivated")]
        [InlineData(true, 1, "dev-1", "ClockRegression")]
        [InlineData(true, 0, "DEV-2", "DeviceMismatch")]
        public async Task Validate_refuses_without_asking_the_server(bool stored, double lastSeenHours, string fingerprint, string expected)
        {
            // A lastSeenHours of 1 puts the last sighting an hour after now, which reads as the
            // clock going backwards. "DEV-2" differs from the device's "dev-1".
            if (stored)
                Store(lastSeenHours, fingerprint);

            var result = await Manager().ValidateAsync();

            Assert.Equal(expected, result.ErrorCode);
            Assert.False(result.IsValid);
            Assert.Empty(_client.Calls);
        }

        [Theory]
        [InlineData("refused", 10, "InvalidKey")]
        [InlineData("unreachable", -1, "NetworkError")]
        [InlineData("RateLimited", -1, "RateLimited")]
        public async Task Validate_refuses_when_the_due_refresh_fails(string refreshMode, double accessExpiresHours, string expected)
        {
            _client.RefreshMode = refreshMode;
            // A last verification 25 hours ago makes a refresh due; the access token is still
            // valid in the first row and already expired in the others.
            var record = Store(accessExpiresHours: accessExpiresHours, lastVerifiedHours: -25);

            var result = await Manager().ValidateAsync();

            Assert.Equal(expected, result.ErrorCode);
            Assert.Equal(new[] { "refresh refresh" }, _client.Calls);
            // A failed refresh neither advances the verification time nor replaces the cached
            // access token.
            Assert.Equal(Now.AddHours(-25), _storage.Data.LastVerifiedAt);
            Assert.Equal("access", record.AccessToken);
        }

        [Fact]
        public async Task Deactivate_unbinds_and_clears_even_when_refused()
        {
            Store();
            var manager = Manager();

            // Deactivation reports success and clears storage even though the server's unbind
            // returns false; the unbind carries the access token.
            Assert.True(await manager.DeactivateAsync());
            Assert.Equal(new[] { "unbind access" }, _client.Calls);
            Assert.Null(_storage.Data);
            Assert.False(manager.IsActivated);
            Assert.Same(LicenseValidationResult.NotActivated, await manager.ValidateAsync());
        }

        [Theory]
        [InlineData(0d, null, 48d, 24d)]   // a day after the last online check
        [InlineData(0d, null, 10d, 10d)]   // but never after the access token expires
        [InlineData(null, 5d, 48d, 5d)]    // never checked online: the retry time
        [InlineData(null, null, 30d, 30d)] // nothing scheduled: the access token expiry
        public void RefreshDueAt_follows_the_schedule(double? lastVerified, double? nextRetry, double accessExpires, double expected)
        {
            var data = new CachedLicenseData
            {
                LastVerifiedAt = lastVerified.HasValue ? Now.AddHours(lastVerified.Value) : DateTime.MinValue,
                NextRetryAt = nextRetry.HasValue ? Now.AddHours(nextRetry.Value) : DateTime.MinValue,
                AccessTokenExpiresAt = Now.AddHours(accessExpires),
            };

            // Rows: verified now gives now+24h; that is capped by a 10h expiry; never verified
            // (MinValue) uses the 5h retry time; with neither set, the 30h expiry is due.
            Assert.Equal(Now.AddHours(expected), LicenseManager.RefreshDueAt(data));
        }
    }
}
