/*
 * Keeps one process-wide Google Drive session in static fields: the DriveService, the account
 * name, an initialized flag and the time of the last successful check. It offers several ways to
 * fill or clear that session. AuthenticateAndGetDriveInfo signs in on a background task through
 * AuthenticateWithRetry, TryRestoreAuthenticationAsync rebuilds the session from tokens already on
 * disk, and SetupGoogleDriveAuthentication signs in synchronously against a separate token folder.
 * Each sign-in path gets its credential from GoogleWebAuthorizationBroker with a FileDataStore,
 * stores the new service in the fields and only then proves it with an About request.
 * RevokeCredential and CleanGoogleDriveFolder clear the session and remove stored token files, and
 * EnsureValidAuthentication rechecks a live session once its refresh interval has passed. The
 * fields have no locking, so callers on different threads see whichever write happened last.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ThymeApp
{
    /// <summary>
    /// Centralized Google Drive authentication manager
    /// Handles all OAuth authentication, credential management, and service initialization
    /// following Single Responsibility Principle (SRP)
    /// </summary>
    internal static class GoogleDriveAuthenticationManager
    {
        /// <summary>
        /// Google Drive services with comprehensive permissions (Read + Write + Create)
        /// </summary>
        static string[] DriveScopes = new string[]
        {
            DriveService.Scope.Drive,              // Full Google Drive access (read/write/delete)
            DriveService.Scope.DriveMetadata,      // Read metadata for all files including shared drives
            DriveService.Scope.DriveFile,          // Access to files created or opened with appropriate permissions
        };

        // Authentication state management
        private static DriveService _driveService;
        /// <summary>
        /// Paired with _driveService in IsAuthenticated; a null or empty value makes the session
        /// count as signed out even when a service object exists.
        /// </summary>
        private static string _authenticatedAccount;
        private static bool _isInitialized = false;
        /// <summary>
        /// MinValue until the first successful sign-in; every sign-in path and every passed
        /// connection check stamps it with local time.
        /// </summary>
        private static DateTime _lastTokenRefresh = DateTime.MinValue;
        private static readonly TimeSpan _tokenRefreshInterval = TimeSpan.FromMinutes(30); // Refresh token every 30 minutes

        // Client credentials from GoogleUtils
        private static string ClientId => GoogleUtils.clientId;
        private static string ClientSecret => GoogleUtils.clientSecret;

        // Google Drive local path for credentials
        private static string GoogleDrivePath => System.IO.Path.Combine(GoogleUtils.GooglePath, "Drive");

        /// <summary>
        /// Current authenticated Google Drive service
        /// </summary>
        public static DriveService DriveService => _driveService;

        /// <summary>
        /// Currently authenticated account email
        /// </summary>
        public static string AuthenticatedAccount => _authenticatedAccount;

        /// <summary>
        /// Whether authentication has been initialized
        /// </summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Last time the authentication token was refreshed
        /// </summary>
        public static DateTime LastTokenRefresh => _lastTokenRefresh;

        /// <summary>
        /// Check if Google Drive authentication is active
        /// </summary>
        /// <returns>True if authenticated</returns>
        public static bool IsAuthenticated()
        {
            // Both halves are needed. Sign-in sets them together and the reset paths null them
            // together, so the pair is only half-set between those assignments.
            return _driveService != null && !string.IsNullOrEmpty(_authenticatedAccount);
        }

        /// <summary>
        /// Authenticate with Google Drive using optimized OAuth flow
        /// </summary>
        /// <param name="accountName">Account name for authentication</param>
        /// <param name="completionCallback">Callback to execute when authentication completes</param>
        public static void AuthenticateAndGetDriveInfo(string accountName, Action<bool, string> completionCallback)
        {
            try
            {
                // The task is not awaited, so this method returns at once and completionCallback
                // later runs on a thread-pool thread; callers that update UI must dispatch back
                // themselves. Two attempts are allowed.
                Task.Run(async () =>
                {
                    await AuthenticateWithRetry(accountName, completionCallback, 2);
                });
            }
            catch (Exception ex)
            {
                // Only a failure to schedule the task lands here; errors during sign-in are
                // handled inside AuthenticateWithRetry. This is the one case where the callback
                // runs on the caller's own thread.
                Log.Exception(ex, "Error starting Google Drive authentication");
                completionCallback(false, ex.Message);
            }
        }

        /// <summary>
        /// Authenticate with Google Drive with retry logic
        /// </summary>
        private static async Task AuthenticateWithRetry(string accountName, Action<bool, string> completionCallback, int maxRetries)
        {
            // The callback is reached on success or when the last attempt fails. Trace with
            // maxRetries 2: attempt 1 throws an "invalid_grant" error, the stored token is
            // deleted, a one-second pause follows and attempt 2 runs. If attempt 1 throws any
            // other error, the cleanup and pause are skipped but attempt 2 still runs. If attempt
            // 2 fails, the callback reports false.
            int attempt = 1;
            
            while (attempt <= maxRetries)
            {
                try
                {
                    Log.Info($"Starting Google Drive authentication for account: {accountName} (attempt {attempt}/{maxRetries})");
                    
                    var secrets = new ClientSecrets
                    {
                        ClientId = ClientId,
                        ClientSecret = ClientSecret
                    };

                    // If no token is stored under this account key in GoogleDrivePath, the broker
                    // runs the interactive browser sign-in and saves the new token there; if one
                    // is stored, it is reused.
                    var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                        secrets,
                        DriveScopes,
                        accountName,
                        CancellationToken.None,
                        new FileDataStore(GoogleDrivePath, true));

                    _driveService = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = credential,
                        ApplicationName = "Thyme",
                    });
                    
                    // State is published before the About call proves it works, so IsAuthenticated
                    // can briefly read true for an unverified service. If the call throws, the
                    // catch below nulls the state again.
                    _authenticatedAccount = accountName;
                    _isInitialized = true;
                    _lastTokenRefresh = DateTime.Now;

                    // Test the connection and get user info
                    var request = _driveService.About.Get();
                    request.Fields = "user(displayName,emailAddress),storageQuota";
                    // Execute is synchronous and blocks this pool thread for the round trip. A
                    // response without a User object throws NullReferenceException on the next
                    // line and is handled like any other failed attempt.
                    var aboutInfo = request.Execute();
                    
                    var userName = aboutInfo.User.DisplayName;
                    Log.Info($"Successfully authenticated with Google Drive as {userName}");
                    
                    completionCallback(true, userName);
                    break; // Success, exit the retry loop
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"Error authenticating with Google Drive (attempt {attempt}/{maxRetries})");
                    
                    // Clear any partial state
                    _driveService = null;
                    _authenticatedAccount = null;
                    _isInitialized = false;
                    
                    // Check if error indicates token issue and we can retry
                    bool isTokenIssue = ex.Message.Contains("invalid_grant") || 
                                       ex.Message.Contains("Token has been expired or revoked") ||
                                       ex.Message.Contains("unauthorized") ||
                                       ex.Message.Contains("401");
                    
                    // The token check is a plain substring match on the exception message, so any
                    // message containing "401" qualifies. Cleanup happens only when another
                    // attempt remains. On the last attempt, a token error is reported with a
                    // generic sign-in message instead of the raw text.
                    if (isTokenIssue && attempt < maxRetries)
                    {
                        Log.Info("Detected token issue, cleaning up FileDataStore and retrying...");
                        // Deleting the rejected stored token makes the next broker call fall into
                        // a fresh interactive sign-in instead of reusing it.
                        CleanupFileDataStore(accountName);
                        await Task.Delay(1000); // Wait a bit before retry
                    }
                    else if (attempt == maxRetries)
                    {
                        // Final attempt failed
                        string errorMessage = isTokenIssue ? 
                            "Authentication failed. Please try signing in again." : 
                            ex.Message;
                        completionCallback(false, errorMessage);
                        break;
                    }
                    
                    // Reached for every failed attempt except the last, including non-token
                    // errors.
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Revoke Google Drive credentials for the specified account
        /// </summary>
        /// <param name="accountName">Account name to revoke credentials for</param>
        /// <param name="completionCallback">Callback to execute when revocation completes</param>
        public static void RevokeCredential(string accountName, Action<bool> completionCallback)
        {
            try
            {
                Task.Run(async () =>
                {
                    try
                    {
                        Log.Info($"Starting Google Drive credential revocation for account: {accountName}");
                        
                        var secrets = new ClientSecrets
                        {
                            ClientId = ClientId,
                            ClientSecret = ClientSecret
                        };

                        // The revoke call needs a credential object, so the broker is called
                        // exactly as in sign-in. If no token is stored, this can start an
                        // interactive sign-in only to revoke its result.
                        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                            secrets,
                            DriveScopes,
                            accountName,
                            CancellationToken.None,
                            new FileDataStore(GoogleDrivePath, true));

                        // Revoke the token with Google's servers
                        await credential.RevokeTokenAsync(CancellationToken.None);
                        Log.Info($"Successfully revoked token with Google for account: {accountName}");

                        // Clear our authentication state
                        _driveService = null;
                        _authenticatedAccount = null;
                        _isInitialized = false;

                        // Remove FileDataStore entries for this account
                        CleanupFileDataStore(accountName);

                        Log.Info($"Successfully revoked Google Drive credentials for {accountName}");
                        // The bool reports only whether the server-side revoke succeeded. Local
                        // state and token files are cleared on both the success and the failure
                        // path.
                        completionCallback(true);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "Error revoking Google Drive credentials");
                        
                        // Clear state anyway since we want to sign out locally
                        _driveService = null;
                        _authenticatedAccount = null;
                        _isInitialized = false;
                        
                        // Still try to remove credentials from FileDataStore
                        CleanupFileDataStore(accountName);
                        
                        completionCallback(false);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error starting Google Drive credential revocation");
                completionCallback(false);
            }
        }

        /// <summary>
        /// Try to restore existing authentication without full OAuth flow
        /// </summary>
        /// <param name="accountName">Account to restore</param>
        /// <returns>True if restoration successful</returns>
        public static async Task<bool> TryRestoreAuthenticationAsync(string accountName)
        {
            // Unlike AuthenticateAndGetDriveInfo, this is awaited by the caller, reports through
            // its return value and makes a single attempt.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            try
            {
                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: Starting restoration for account '{accountName}'");
                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: GoogleDrivePath='{GoogleDrivePath}'");
                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: Current authentication state - IsAuthenticated={IsAuthenticated()}, AuthenticatedAccount='{_authenticatedAccount}'");
                
                // Check if we have cached credentials first
                if (!GoogleDriveCache.DoCredentialsExist(accountName, GoogleDrivePath))
                {
                    // Returning before the broker call means an empty store never leads into an
                    // interactive sign-in here; GoogleDriveCache decides what counts as existing
                    // credentials.
                    GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: No credentials found for account '{accountName}'");
                    return false;
                }

                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: Calling GoogleWebAuthorizationBroker.AuthorizeAsync...");
                
                var secrets = new ClientSecrets
                {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                };

                // Try to restore with stored credentials
                var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets,
                    DriveScopes,
                    accountName,
                    CancellationToken.None,
                    new FileDataStore(GoogleDrivePath, true));

                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: GoogleWebAuthorizationBroker.AuthorizeAsync completed successfully");

                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: Creating DriveService...");
                _driveService = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Thyme",
                });
                
                // As in AuthenticateWithRetry, state is set before the test call and the exception
                // handler below undoes it.
                _authenticatedAccount = accountName;
                _isInitialized = true;
                _lastTokenRefresh = DateTime.Now;

                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: DriveService created, testing connection...");

                // Test connection
                var aboutInfo = GoogleDriveCache.GetUserInfo(accountName, () =>
                {
                    // This factory is handed to GoogleDriveCache.GetUserInfo, which decides
                    // whether to call it. It reads the static _driveService when it runs and asks
                    // only for the display name.
                    var request = _driveService.About.Get();
                    request.Fields = "user(displayName)";
                    return request.Execute();
                });

                if (aboutInfo?.User?.DisplayName != null)
                {
                    GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: API test successful - authenticated as '{aboutInfo.User.DisplayName}'");
                    Log.Info($"Successfully restored Google Drive authentication for: {aboutInfo.User.DisplayName}");
                    GoogleDriveConfig.LogPerformance($"Authentication restoration for {accountName}", stopwatch.Elapsed);
                    return true;
                }

                // When no display name comes back, the method returns false but leaves the
                // service, account and flag set, so IsAuthenticated still reports true afterwards.
                // Only the exception path clears them.
                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: API test failed - no user info returned");
                return false;
            }
            catch (Exception ex)
            {
                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: Failed to restore authentication for '{accountName}': {ex.GetType().Name} - {ex.Message}");
                if (ex.InnerException != null)
                {
                    GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: Inner exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
                }
                
                // Clear any partial state - IMPORTANT: This must be called so EnsureAuthenticationOrGetDriveService can detect no authentication
                _driveService = null;
                _authenticatedAccount = null;
                _isInitialized = false;
                
                // Also invalidate caches on authentication failure
                GoogleDriveCache.InvalidateCredentialCache(accountName, GoogleDrivePath);
                GoogleDriveCache.InvalidateAccount(accountName);
                
                GoogleDriveConfig.LogDebug($"TryRestoreAuthenticationAsync: Cleared authentication state and caches after failure");
                GoogleDriveConfig.LogPerformance($"Failed authentication restoration for {accountName}", stopwatch.Elapsed);
                return false;
            }
            finally
            {
                // The finally runs after the return value is computed, so the elapsed times logged
                // above were read while the stopwatch was still running.
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Check if authentication needs to be refreshed and refresh if necessary
        /// </summary>
        /// <returns>True if authentication is valid after refresh attempt</returns>
        public static bool EnsureValidAuthentication()
        {
            // This never starts a session: with no service or account it returns false and leaves
            // sign-in to the caller.
            if (!IsAuthenticated())
            {
                return false;
            }

            var timeSinceRefresh = DateTime.Now - _lastTokenRefresh;
            // Example with an interval of 30 minutes and a last check at 10:00: a call at 10:20
            // returns true without any network traffic, while a call at 10:31 makes an About
            // request first.
            if (timeSinceRefresh > GoogleDriveConfig.TokenRefreshInterval)
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                try
                {
                    GoogleDriveConfig.LogDebug("Refreshing Google Drive authentication token");
                    
                    // Test the current connection
                    bool connectionTest = GoogleDriveCache.TestConnection(_authenticatedAccount, () =>
                    {
                        // No refresh is requested explicitly. The About request goes through the
                        // UserCredential, which renews an expired access token as part of the HTTP
                        // call, and success simply moves _lastTokenRefresh forward.
                        var request = _driveService.About.Get();
                        request.Fields = "user(displayName)";
                        var result = request.Execute();
                        return result?.User?.DisplayName != null;
                    });
                    
                    if (connectionTest)
                    {
                        _lastTokenRefresh = DateTime.Now;
                        GoogleDriveConfig.LogDebug($"Token refreshed successfully for user: {_authenticatedAccount}");
                        GoogleDriveConfig.LogPerformance($"Token refresh for {_authenticatedAccount}", stopwatch.Elapsed);
                        return true;
                    }
                    else
                    {
                        GoogleDriveConfig.LogDebug("Token refresh failed - connection test failed");
                        // A failed check returns false but leaves the session fields and timestamp
                        // untouched, so the next call tests again.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"Token refresh failed: {ex.Message}");
                    GoogleDriveConfig.LogPerformance($"Failed token refresh for {_authenticatedAccount}", stopwatch.Elapsed);
                    return false;
                }
                finally
                {
                    stopwatch.Stop();
                }
            }

            return true; // Token is still valid
        }

        /// <summary>
        /// Set up Google Drive API credentials (one-time setup)
        /// </summary>
        public static bool SetupGoogleDriveAuthentication()
        {
            // Runs synchronously, blocking the calling thread on the broker through .Result; a
            // broker failure arrives as an AggregateException. The catch only logs and returns
            // false. It does not clear the fields, so a failure after the service is assigned
            // leaves the session set.
            try
            {
                Log.Info("Setting up Google Drive API authentication");
                
                // Create a Drive cache directory for authentication data
                string driveCacheDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                    "Thyme");
                
                System.IO.Directory.CreateDirectory(driveCacheDir);
                
                Google.Apis.Auth.OAuth2.UserCredential credential = null;
                
                // A fixed key stores this token under "user" in the AppData Thyme folder, apart
                // from the per-account tokens under GoogleDrivePath. CleanupFileDataStore and
                // CleanGoogleDriveFolder therefore never remove it, and the session's account name
                // becomes "user".
                string accountName = "user"; // Use a generic account name
                
                var secrets = new Google.Apis.Auth.OAuth2.ClientSecrets
                {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                };
                
                credential = Google.Apis.Auth.OAuth2.GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets,
                    DriveScopes,
                    accountName,
                    CancellationToken.None,
                    new Google.Apis.Util.Store.FileDataStore(driveCacheDir, true)).Result;

                _driveService = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Thyme",
                });
                
                _authenticatedAccount = accountName;
                _isInitialized = true;
                _lastTokenRefresh = DateTime.Now;

                // Test the connection and get user info
                var request = _driveService.About.Get();
                request.Fields = "user(displayName)";
                var aboutInfo = request.Execute();
                Log.Info($"Google Drive API authentication setup successful for: {aboutInfo.User.DisplayName}");
                
                // Test actual API access by listing some folders
                var listRequest = _driveService.Files.List();
                // Lists at most five non-trashed folders to prove that file access works beyond
                // the About call; the result is only logged.
                listRequest.Q = "mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                listRequest.Fields = "files(id, name)";
                listRequest.PageSize = 5;
                
                var testResult = listRequest.Execute();
                Log.Info($"API test successful - found {testResult.Files.Count} folders");
                foreach (var file in testResult.Files)
                {
                    Log.Info($"  📁 {file.Name} (ID: {file.Id})");
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to setup Google Drive API authentication");
                return false;
            }
        }

        /// <summary>
        /// Clean up Google Drive folder and authentication state
        /// </summary>
        public static void CleanGoogleDriveFolder()
        {
            try
            {
                if (System.IO.Directory.Exists(GoogleDrivePath))
                {
                    // The recursive delete removes stored tokens for every account under
                    // GoogleDrivePath, not just the current one, so each of those accounts needs
                    // an interactive sign-in again.
                    System.IO.Directory.Delete(GoogleDrivePath, true);
                }
                
                // Clear authentication state
                _driveService = null;
                _authenticatedAccount = null;
                _isInitialized = false;
            }
            catch (Exception ex)
            {
                // If the delete throws, the state reset above is skipped, so the in-memory session
                // stays live when the folder could not be removed.
                Log.Exception(ex, "Error cleaning Google Drive folder");
            }
        }

        /// <summary>
        /// Clean up FileDataStore entries for a specific account to prevent future token conflicts
        /// </summary>
        /// <param name="accountName">Account email to clean up</param>
        private static void CleanupFileDataStore(string accountName)
        {
            try
            {
                Log.Info($"Cleaning up FileDataStore for account: {accountName}");
                
                if (!System.IO.Directory.Exists(GoogleDrivePath))
                {
                    Log.Info("GoogleDrivePath does not exist, nothing to clean up");
                    return;
                }

                // Look for credential files that might contain this account
                var possibleCredentialFiles = new[]
                {
                    accountName ?? "", // Direct account name as filename
                    accountName + ".json", // Account name with .json extension
                    "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + accountName, // Common OAuth token response format
                    "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + accountName + ".json"
                };

                // The fixed names cover the bare key, the key with ".json", and the prefix
                // FileDataStore puts before stored token responses. A null accountName yields an
                // empty entry that resolves to the folder itself, which File.Exists reports as
                // absent.
                foreach (var credFile in possibleCredentialFiles)
                {
                    var credPath = System.IO.Path.Combine(GoogleDrivePath, credFile);
                    if (System.IO.File.Exists(credPath))
                    {
                        // A failed delete in this loop aborts the rest of the cleanup through the
                        // outer catch, unlike the scan below, which logs and moves on for each
                        // file.
                        System.IO.File.Delete(credPath);
                        Log.Info($"Deleted credential file: {credPath}");
                    }
                }

                // Also scan the directory for any files that might contain this account
                if (System.IO.Directory.Exists(GoogleDrivePath))
                {
                    // The scan covers subfolders and runs after the loop above, so files it
                    // already deleted are not listed again.
                    var allFiles = System.IO.Directory.GetFiles(GoogleDrivePath, "*", System.IO.SearchOption.AllDirectories);
                    foreach (var filePath in allFiles)
                    {
                        var fileName = System.IO.Path.GetFileName(filePath);
                        // The match is case-sensitive and can sit anywhere in the name, so "bob"
                        // also removes files for "bobby". An empty account name matches every
                        // file, and a null one throws, which ends the cleanup in the outer catch.
                        if (fileName.Contains(accountName))
                        {
                            try
                            {
                                System.IO.File.Delete(filePath);
                                Log.Info($"Deleted credential file containing account name: {filePath}");
                            }
                            catch (Exception ex)
                            {
                                Log.Warning($"Could not delete file {filePath}: {ex.Message}");
                            }
                        }
                    }
                }

                Log.Info($"Completed FileDataStore cleanup for account: {accountName}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error cleaning up FileDataStore for account: {accountName}");
            }
        }
    }
}
