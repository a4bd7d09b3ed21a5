using System;
using System.IO;

namespace ThymeApp
{
    /// <summary>
    /// Centralized configuration for GoogleDrive operations
    /// Consolidates timeouts, batch configurations, and cache settings
    /// </summary>
    public static class GoogleDriveConfig
    {
        #region Authentication Configuration

        /// <summary>
        /// Maximum number of authentication retry attempts
        /// </summary>
        public static readonly int MaxAuthenticationRetries = 2;

        /// <summary>
        /// Timeout for authentication operations
        /// </summary>
        public static readonly TimeSpan AuthenticationTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How long to wait before attempting token refresh
        /// </summary>
        public static readonly TimeSpan TokenRefreshInterval = TimeSpan.FromMinutes(30);

        #endregion

        #region Caching Configuration

        /// <summary>
        /// How long credential existence checks remain valid in cache
        /// </summary>
        public static readonly TimeSpan CredentialCacheTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How long user info data remains valid in cache
        /// </summary>
        public static readonly TimeSpan UserInfoCacheTimeout = TimeSpan.FromMinutes(15);

        /// <summary>
        /// How long path detection results remain valid in cache
        /// </summary>
        public static readonly TimeSpan PathDetectionCacheTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Maximum cache size before cleanup
        /// </summary>
        public static readonly int MaxCacheEntries = 100;

        #endregion

        #region Performance Configuration

        /// <summary>
        /// Time to batch preference saves to avoid concurrency issues
        /// </summary>
        public static readonly TimeSpan PreferenceSaveBatchDelay = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// Maximum delay before forcing preference save
        /// </summary>
        public static readonly TimeSpan PreferenceSaveMaxDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Time to batch UI updates for status changes
        /// </summary>
        public static readonly TimeSpan UIUpdateBatchDelay = TimeSpan.FromMilliseconds(100);

        #endregion

        #region API Configuration

        /// <summary>
        /// Timeout for individual API calls
        /// </summary>
        public static readonly TimeSpan ApiCallTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Maximum number of concurrent API requests
        /// </summary>
        public static readonly int MaxConcurrentApiRequests = 3;

        /// <summary>
        /// Delay between API retry attempts
        /// </summary>
        public static readonly TimeSpan ApiRetryDelay = TimeSpan.FromSeconds(1);

        #endregion

        #region File System Configuration

        /// <summary>
        /// Timeout for filesystem operations
        /// </summary>
        public static readonly TimeSpan FileSystemTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Maximum number of filesystem retry attempts
        /// </summary>
        public static readonly int FileSystemRetries = 3;

        /// <summary>
        /// Delay between filesystem retry attempts
        /// </summary>
        public static readonly TimeSpan FileSystemRetryDelay = TimeSpan.FromMilliseconds(500);

        #endregion

        #region Cache Timeout Configuration

        /// <summary>
        /// Cache timeout for resource ID mappings
        /// </summary>
        public static readonly TimeSpan ResourceIdCacheTtl = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Cache timeout for drive ID mappings
        /// </summary>
        public static readonly TimeSpan DriveIdCacheTtl = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Cache timeout for general string values
        /// </summary>
        public static readonly TimeSpan StringCacheTtl = TimeSpan.FromMinutes(30);

        #endregion

        #region Feature Flags

        /// <summary>
        /// Enable or disable silent restore of last known user
        /// </summary>
        public static readonly bool EnableJitSilentRestore = true;

        #endregion

        #region Logging

        /// <summary>
        /// Step-by-step trace of the Drive code; calls are compiled only in debug builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void LogDebug(string message)
        {
            Log.Info("[GoogleDrive] " + message);
        }

        /// <summary>
        /// Logs how long a Drive operation took.
        /// </summary>
        public static void LogPerformance(string operation, TimeSpan elapsed)
        {
            Log.Info($"[GoogleDrive] {operation} took {elapsed.TotalMilliseconds:F1}ms");
        }

        #endregion

        #region Configuration Validation

        /// <summary>
        /// Validate configuration values at startup
        /// </summary>
        public static void ValidateConfiguration()
        {
            // Retries must fall between 1 and 10 inclusive; with the value 2 this passes. Each
            // check throws InvalidOperationException, so the first value out of range stops
            // startup and later checks are not reached.
            if (MaxAuthenticationRetries < 1 || MaxAuthenticationRetries > 10)
                throw new InvalidOperationException($"MaxAuthenticationRetries must be between 1 and 10, got {MaxAuthenticationRetries}");

            // Bounds are inclusive at both ends: exactly 5 seconds and exactly 5 minutes are
            // accepted. The 30-second default sits well inside.
            if (AuthenticationTimeout < TimeSpan.FromSeconds(5) || AuthenticationTimeout > TimeSpan.FromMinutes(5))
                throw new InvalidOperationException($"AuthenticationTimeout must be between 5 seconds and 5 minutes, got {AuthenticationTimeout}");

            // Accepts 1 minute to 1 hour inclusive. This is the TTL DoCredentialsExist gives to
            // credential entries, so it is also the longest a stale "no credentials" answer can be
            // served.
            if (CredentialCacheTimeout < TimeSpan.FromMinutes(1) || CredentialCacheTimeout > TimeSpan.FromHours(1))
                throw new InvalidOperationException($"CredentialCacheTimeout must be between 1 minute and 1 hour, got {CredentialCacheTimeout}");

            // Accepts 100 ms to 10 seconds inclusive; the 1000 ms default passes.
            if (PreferenceSaveBatchDelay < TimeSpan.FromMilliseconds(100) || PreferenceSaveBatchDelay > TimeSpan.FromSeconds(10))
                throw new InvalidOperationException($"PreferenceSaveBatchDelay must be between 100ms and 10 seconds, got {PreferenceSaveBatchDelay}");

            // Accepts 10 to 1000 entries inclusive; the 100 default passes. The other settings in
            // this class are not range-checked here.
            if (MaxCacheEntries < 10 || MaxCacheEntries > 1000)
                throw new InvalidOperationException($"MaxCacheEntries must be between 10 and 1000, got {MaxCacheEntries}");
        }

        #endregion
    }
}
