using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ThymeApp
{
    /// <summary>
    /// Centralized service for Google Drive authentication operations and state management.
    /// Provides comprehensive authentication lifecycle management with value-based state tracking
    /// and decoupled operation execution to prevent GUI blocking.
    /// </summary>
    public static class GoogleDriveAuthenticationService
    {
#region Operation Reactor Pattern Support
        
        /// <summary>
        /// Thread safety object for state access synchronization.
        /// </summary>
        private static readonly object _stateLock = new object();
        
        /// <summary>
        /// Cached current authentication state to prevent unnecessary evaluations.
        /// </summary>
        private static GoogleDriveAuthenticationState _currentState = GoogleDriveAuthenticationState.CreateEmpty();
        
        /// <summary>
        /// Event fired when authentication state changes, allowing reactive components
        /// to respond to state transitions without polling or direct coupling.
        /// </summary>
        public static event Action<GoogleDriveAuthenticationState> StateChanged;
        
        #endregion

        /// <summary>
        /// Dictionary of authenticated Google Drive services, keyed by account email.
        /// </summary>
        private static Dictionary<string, DriveService> _driveServices = new Dictionary<string, DriveService>();
        
        /// <summary>
        /// Dictionary of authenticated account information, keyed by account email.
        /// </summary>
        private static Dictionary<string, string> _authenticatedAccounts = new Dictionary<string, string>();
        
        /// <summary>
        /// The primary account email (first authenticated account).
        /// </summary>
        private static string _primaryAccountKey = null;
        
        /// <summary>
        /// Timestamp of the last token refresh for proactive token management.
        /// </summary>
        private static DateTime _lastTokenRefresh = DateTime.MinValue;
        
        /// <summary>
        /// Interval between proactive token refresh attempts.
        /// </summary>
        private static readonly TimeSpan _tokenRefreshInterval = GoogleDriveConfig.TokenRefreshInterval;
        
        #region Preference Management Fields
        
        /// <summary>
        /// Thread-safe collection of pending preference saves for batching.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PendingSave> _pendingSaves = new ConcurrentDictionary<string, PendingSave>();
        
        /// <summary>
        /// Timer for executing batched preference saves.
        /// </summary>
        private static readonly Timer _batchTimer;
        
        /// <summary>
        /// Synchronization object for timer management.
        /// </summary>
        private static readonly object _timerLock = new object();
        
        /// <summary>
        /// Flag indicating whether the batch timer is currently active.
        /// </summary>
        private static volatile bool _timerActive = false;
        
        /// <summary>
        /// Total number of preference saves requested (for performance monitoring).
        /// </summary>
        private static int _totalSaves = 0;
        
        /// <summary>
        /// Number of preference saves that were batched instead of immediate (for performance monitoring).
        /// </summary>
        private static int _batchedSaves = 0;
        
        #endregion
        
        /// <summary>
        /// Google Drive API scopes required for file operations.
        /// </summary>
        private static readonly string[] DriveScopes = {
            DriveService.Scope.Drive,              // Full access to all files
            DriveService.Scope.DriveMetadata,      // View metadata for files
            DriveService.Scope.DriveFile           // Access to specific files
        };

        private static string ClientId => GoogleUtils.clientId;
        private static string ClientSecret => GoogleUtils.clientSecret;
        private static string GoogleDrivePath => System.IO.Path.Combine(GoogleUtils.GooglePath, "Drive");

        /// <summary>
        /// Event fired when authentication succeeds.
        /// </summary>
        public static event Action<string> AuthenticationSucceeded;

        /// <summary>
        /// Event fired when authentication fails.
        /// </summary>
        public static event Action<string> AuthenticationFailed;

        /// <summary>
        /// Event fired when authentication is revoked.
        /// </summary>
        public static event Action AuthenticationRevoked;

        /// <summary>
        /// Event fired when restoration starts.
        /// </summary>
        public static event Action<string> RestorationStarted;

        /// <summary>
        /// Event fired when restoration completes.
        /// </summary>
        public static event Action<bool, string> RestorationCompleted;

        /// <summary>
        /// Creates the batch timer in a stopped state.
        /// </summary>
        static GoogleDriveAuthenticationService()
        {
            // The timer is created with an infinite due time and period, so it never fires until
            // StartBatchTimer arms it. It is one-shot: each arm schedules a single callback, and
            // the callback disarms it again before processing.
            _batchTimer = new Timer(ProcessBatchedSaves, null, Timeout.Infinite, Timeout.Infinite);
            Log.Info("GoogleDriveAuthenticationService: Initialized with integrated preference batching");
        }

        #region State Properties

        /// <summary>
        /// Gets the current authentication state.
        /// </summary>
        public static GoogleDriveAuthenticationState CurrentState
        {
            get
            {
                lock (_stateLock)
                {
                    // A clone is returned so callers can read or hold the state without taking
                    // _stateLock, and so nothing they do changes the cached state that UpdateState
                    // compares against.
                    return _currentState.Clone();
                }
            }
        }

        /// <summary>
        /// Gets whether the service is currently authenticated (legacy property for compatibility).
        /// </summary>
        public static bool IsAuthenticated => CurrentState.IsAuthenticated;

        /// <summary>
        /// Gets whether any accounts are authenticated.
        /// </summary>
        public static bool HasAnyAuthenticatedAccounts => _driveServices.Count > 0;

        /// <summary>
        /// Gets the authenticated account name (legacy property for compatibility).
        /// </summary>
        public static string AuthenticatedAccount => CurrentState.AuthenticatedAccount;

        /// <summary>
        /// Gets whether the service is initialized.
        /// </summary>
        public static bool IsInitialized => CurrentState.IsInitialized;

        /// <summary>
        /// Gets the primary Google Drive service for operations (legacy property for compatibility).
        /// </summary>
        public static DriveService DriveService => 
            _primaryAccountKey != null && _driveServices.ContainsKey(_primaryAccountKey) 
                ? _driveServices[_primaryAccountKey] 
                : null;

        #endregion

        #region Multi-Account Support Methods

        /// <summary>
        /// Gets all authenticated account keys.
        /// </summary>
        public static List<string> GetAuthenticatedAccounts()
        {
            return _authenticatedAccounts.Keys.ToList();
        }

        /// <summary>
        /// Checks if an specific account is authenticated.
        /// </summary>
        /// <param name="accountKey">The account email to check</param>
        /// <returns>True if the account is authenticated</returns>
        public static bool HasAccount(string accountKey)
        {
            return _authenticatedAccounts.ContainsKey(accountKey);
        }

        /// <summary>
        /// Gets the display name for a specific account.
        /// </summary>
        /// <param name="accountKey">The account email</param>
        /// <returns>The display name or null if not found</returns>
        public static string GetAccountDisplayName(string accountKey)
        {
            return _authenticatedAccounts.ContainsKey(accountKey) 
                ? _authenticatedAccounts[accountKey] 
                : null;
        }

        /// <summary>
        /// Gets the drive service for a specific account.
        /// </summary>
        /// <param name="accountKey">The account email</param>
        /// <returns>The drive service or null if not found</returns>
        public static DriveService GetAccountDriveService(string accountKey)
        {
            return _driveServices.ContainsKey(accountKey) 
                ? _driveServices[accountKey] 
                : null;
        }

        /// <summary>
        /// Gets all drive services for multi-account operations.
        /// </summary>
        /// <returns>Dictionary of all authenticated drive services</returns>
        public static Dictionary<string, DriveService> GetAllDriveServices()
        {
            // A copy is returned so callers can enumerate it while sign-in or removal changes the
            // live dictionary. The DriveService instances themselves are shared, not copied.
            return new Dictionary<string, DriveService>(_driveServices);
        }
        
        /// <summary>
        /// Gets the primary account key
        /// </summary>
        /// <returns>The primary account key if authenticated, null otherwise</returns>
        public static string GetPrimaryAccountKey()
        {
            return _primaryAccountKey;
        }

        /// <summary>
        /// Logs the current multi-account authentication status for debugging
        /// </summary>
        public static void LogMultiAccountStatus()
        {
            Log.Info($"[GoogleDrive] Status: accounts={_driveServices.Count}, primary={_primaryAccountKey ?? "None"}, hasAny={HasAnyAuthenticatedAccounts}, lastRefresh={_lastTokenRefresh:O}");
            
            Log.Info("[GoogleDrive] === End Multi-Account Status ===");
        }
        
        /// <summary>
        /// Removes a specific account from authentication
        /// </summary>
        /// <param name="accountKey">The account email to remove</param>
        public static void RemoveAccount(string accountKey)
        {
            if (_driveServices.ContainsKey(accountKey))
            {
                // The service is disposed before removal so its HTTP client is released. Anyone
                // still holding it from GetAllDriveServices will then have a disposed service.
                _driveServices[accountKey]?.Dispose();
                _driveServices.Remove(accountKey);
            }
            
            _authenticatedAccounts.Remove(accountKey);
            
            if (_primaryAccountKey == accountKey)
            {
                // Set new primary account if we removed the current primary
                _primaryAccountKey = _authenticatedAccounts.Keys.FirstOrDefault();
            }
            
            Log.Info($"[GoogleDrive] Removed account: {accountKey}");
            // RefreshState runs after every collection change so the published state and
            // StateChanged reflect the removal.
            RefreshState();
        }

        /// <summary>
        /// Refreshes authentication for a specific account
        /// </summary>
        /// <param name="accountKey">The account email to refresh</param>
        /// <returns>Task that completes with true if refresh succeeded</returns>
        public static async Task<bool> RefreshAccount(string accountKey)
        {
            try
            {
                // This goes straight to the silent path, so a refresh never opens a browser. It
                // only succeeds when a stored token can be resolved for the key.
                return await TryRestoreAuthenticationSilentAsync(accountKey);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error refreshing account: {accountKey}");
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Refreshes the authentication state by checking current authentication status.
        /// </summary>
        /// <param name="preferences">Optional preferences to include in state evaluation</param>
        /// <param name="hasStoredAccount">Whether there is a stored account in preferences</param>
        /// <param name="storedAccountName">The stored account name from preferences</param>
        public static void RefreshState(ReactionFileExplorerPrefs preferences = null, bool hasStoredAccount = false, string storedAccountName = "")
        {
            // Authenticated and initialized are both derived from the same count. Any account at
            // all counts as authenticated, even if the primary key is unset.
            bool isAuthenticated = _driveServices.Count > 0;
            string authenticatedAccount = _primaryAccountKey ?? "";
            bool isInitialized = _driveServices.Count > 0;
            
            // If preferences provided, use them for HasStoredAccount evaluation
            if (preferences != null)
            {
                // A stored account counts only when the flag is set and a name is present. A
                // flagged preference with an empty name is treated as no stored account.
                hasStoredAccount = preferences.HasGoogleDriveAccount && !String.IsNullOrEmpty(preferences.GoogleDriveAccountName);
                storedAccountName = preferences.GoogleDriveAccountName ?? "";
            }
            
            var newState = new GoogleDriveAuthenticationState
            {
                IsAuthenticated = isAuthenticated,
                IsInitialized = isInitialized,
                AuthenticatedAccount = authenticatedAccount,
                HasStoredAccount = hasStoredAccount,
                StoredAccountName = storedAccountName,
                LastUpdated = DateTime.Now,
                LastTokenRefresh = _lastTokenRefresh
            };
            
            // UpdateState raises StateChanged only when the fields that StatesEqual compares
            // differ. A refresh that changes only timestamps is silent.
            UpdateState(newState);
            Log.Info($"[GoogleDrive] RefreshState: accounts={_driveServices.Count}, primary={_primaryAccountKey ?? "None"}");
        }

        /// <summary>
        /// Publishes the account stored in the preferences into the state, keeping the rest of
        /// the state as it is.
        /// </summary>
        public static void UpdateStoredAccountInfo(bool hasStoredAccount, string storedAccountName)
        {
            RefreshState(null, hasStoredAccount, storedAccountName ?? "");
        }

        /// <summary>
        /// Clears all authentication state and services.
        /// </summary>
        public static void ClearState()
        {
            // This resets only the published state. The drive services, the account collections
            // and the primary key are left as they are.
            UpdateState(GoogleDriveAuthenticationState.CreateEmpty());
        }

        /// <summary>
        /// Attempts to restore authentication from stored credentials.
        /// </summary>
        /// <param name="accountName">The account name to restore</param>
        /// <returns>Task that completes with authentication result</returns>
        public static async Task<AuthenticationResult> TryRestoreAuthenticationAsync(string accountName)
        {
            // The single-argument overload allows user interaction, so it may open a browser.
            return await TryRestoreAuthenticationAsync(accountName, true);
        }

        /// <summary>
        /// Attempts to restore authentication from stored credentials with configurable behavior.
        /// </summary>
        /// <param name="accountName">The account name to restore</param>
        /// <param name="allowUserInteraction">Whether to allow user interaction (browser opening)</param>
        /// <returns>Task that completes with authentication result</returns>
        public static async Task<AuthenticationResult> TryRestoreAuthenticationAsync(string accountName, bool allowUserInteraction)
        {
            try
            {
                Log.Info($"[GoogleDrive] Attempting to restore authentication for: {accountName}, allowUserInteraction={allowUserInteraction}");
                // RestorationStarted and RestorationCompleted are always raised, in both modes.
                // AuthenticationSucceeded and AuthenticationFailed are raised only in interactive
                // mode, so a silent startup restore never reports a sign-in event.
                RestorationStarted?.Invoke(accountName);
                
                bool success = await TryRestoreAuthenticationCore(accountName, allowUserInteraction);

                if (success)
                {
                    // Update state
                    RefreshState();
                    // The result carries the primary account key, not the account just restored.
                    // With several accounts it can name a different account than accountName.
                    var result = AuthenticationResult.Successful(_primaryAccountKey ?? "");
                    
                    Log.Info($"[GoogleDrive] Authentication restored successfully for: {result.UserDisplayName}");
                    if (allowUserInteraction)
                    {
                        AuthenticationSucceeded?.Invoke(result.UserDisplayName);
                    }
                    RestorationCompleted?.Invoke(true, result.UserDisplayName);
                    
                    return result;
                }
                else
                {
                    Log.Warning($"[GoogleDrive] Failed to restore authentication for: {accountName}");
                    var errorMessage = "Could not restore authentication from stored credentials";
                    if (allowUserInteraction)
                    {
                        AuthenticationFailed?.Invoke(errorMessage);
                    }
                    RestorationCompleted?.Invoke(false, errorMessage);
                    
                    return AuthenticationResult.Failure(errorMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"[GoogleDrive] Error during authentication restoration for: {accountName}");
                var errorMessage = "Authentication restoration failed";
                if (allowUserInteraction)
                {
                    AuthenticationFailed?.Invoke(errorMessage);
                }
                RestorationCompleted?.Invoke(false, errorMessage);
                
                // The exception is attached only on this path. An ordinary failure returns only
                // the message.
                return AuthenticationResult.Failure(errorMessage, ex);
            }
        }

        /// <summary>
        /// Initiates new authentication flow for a Google Drive account.
        /// </summary>
        /// <param name="accountName">The account name for the new authentication</param>
        /// <returns>Task that completes with authentication result</returns>
        public static async Task<AuthenticationResult> AuthenticateAsync(string accountName)
        {
            var taskCompletionSource = new TaskCompletionSource<AuthenticationResult>();
            
            // The Task.Run returns as soon as AuthenticateAndGetDriveInfo has queued its own task.
            // The real wait is on the completion source, which the callback completes.
            await Task.Run(() =>
            {
                AuthenticateAndGetDriveInfo(accountName, (success, userNameOrError) =>
                {
                    if (success)
                    {
                        // Update state
                        RefreshState();
                        
                        var result = AuthenticationResult.Successful(userNameOrError);
                        
                        AuthenticationSucceeded?.Invoke(userNameOrError);
                        // SetResult would throw if called twice. AuthenticateWithRetry calls the
                        // callback exactly once per run, either on success or on the last failed
                        // attempt.
                        taskCompletionSource.SetResult(result);
                    }
                    else
                    {
                        AuthenticationFailed?.Invoke(userNameOrError);
                        taskCompletionSource.SetResult(AuthenticationResult.Failure(userNameOrError));
                    }
                });
            });
            
            return await taskCompletionSource.Task;
        }

        /// <summary>
        /// Revokes current authentication and clears stored credentials.
        /// </summary>
        /// <param name="accountName">The account name to revoke</param>
        /// <returns>Task that completes with revocation result</returns>
        public static async Task<AuthenticationResult> RevokeAuthenticationAsync(string accountName)
        {
            var taskCompletionSource = new TaskCompletionSource<AuthenticationResult>();
            
            await Task.Run(() =>
            {
                // Revocation deletes only the stored token for accountName. It clears every
                // in-memory account and the primary key, not just this one.
                RevokeCredential(accountName, (success) =>
                {
                    if (success)
                    {
                        // Update state
                        RefreshState();
                        
                        AuthenticationRevoked?.Invoke();
                        taskCompletionSource.SetResult(AuthenticationResult.Successful(""));
                    }
                    else
                    {
                        var errorMessage = "Failed to revoke credentials";
                        AuthenticationFailed?.Invoke(errorMessage);
                        taskCompletionSource.SetResult(AuthenticationResult.Failure(errorMessage));
                    }
                });
            });
            
            return await taskCompletionSource.Task;
        }

        /// <summary>
        /// Checks if a valid Google Drive service is available for primary account
        /// </summary>
        /// <returns>True if primary drive service is available, false otherwise</returns>
        private static bool IsAuthenticatedInternal()
        {
            // This requires a primary key as well as a service. That is stricter than
            // HasAnyAuthenticatedAccounts.
            return _driveServices.Count > 0 && !string.IsNullOrEmpty(_primaryAccountKey);
        }

        /// <summary>
        /// Ensures that the current Google Drive authentication is valid for primary account.
        /// Performs a silent restore if the underlying token cannot be refreshed or used.
        /// </summary>
        public static bool EnsureValidAuthentication()
        {
            try
            {
                // If no accounts authenticated, we can't do anything
                if (_driveServices.Count == 0 || string.IsNullOrEmpty(_primaryAccountKey))
                {
                    // No accounts or no primary key means there is nothing to validate, so this
                    // returns false without a network call.
                    return false;
                }

                // Skip the ping while the last refresh is still recent
                if (DateTime.Now - _lastTokenRefresh < _tokenRefreshInterval)
                {
                    // Within TokenRefreshInterval of the last success the ping is skipped. For
                    // example, with a 10-minute interval, a call 4 minutes after sign-in returns
                    // true with no network call.
                    return true;
                }

                var primaryService = _driveServices.ContainsKey(_primaryAccountKey) ? _driveServices[_primaryAccountKey] : null;
                if (primaryService == null)
                {
                    return false;
                }

                // Lightweight ping to verify the token can still be used
                var pingRequest = primaryService.About.Get();
                // Asking only for "kind" keeps the response minimal. The call still exercises the
                // credential, which refreshes an expired access token when it can.
                pingRequest.Fields = "kind";
                // Execute is synchronous and blocks the calling thread on the network, so calling
                // this from the UI thread stalls it.
                pingRequest.Execute();

                // The primary account is authenticated - update refresh timestamp to indicate activity
                _lastTokenRefresh = DateTime.Now;
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Info($"EnsureValidAuthentication: ping failed for primary account: {ex.Message}");
                // Try to silently restore authentication for the primary account using our comprehensive logic
                if (!string.IsNullOrEmpty(_primaryAccountKey))
                {
                    try
                    {
                        // Use our enhanced authentication restoration that handles token expiration properly
                        var restored = TryRestoreAuthenticationCore(_primaryAccountKey, false).GetAwaiter().GetResult();
                        if (restored)
                        {
                            return true;
                        }
                    }
                    catch (Exception restoreEx)
                    {
                        Log.Info($"EnsureValidAuthentication: silent restore failed for primary account: {restoreEx.Message}");
                    }
                }
            }

            // If we get here, the primary account authentication has failed completely
            return false;
        }

        /// <summary>
        /// Authenticates and gets Google Drive info using the new /Google/Drive path for FileDataStore.
        /// </summary>
        /// <param name="accountName">The account name to authenticate</param>
        /// <param name="completionCallback">Callback to execute after authentication completes</param>
        /// <remarks>
        /// This method implements the requirement to use the new /Google/Drive path instead of /Google/Accounts.
        /// </remarks>
        public static void AuthenticateAndGetDriveInfo(string accountName, Action<bool, string> completionCallback)
        {
            try
            {
                // The work is started without waiting for it, so this method returns immediately.
                // Its outcome is reported only through completionCallback, and the outer catch
                // sees only failures to start the task.
                Task.Run(async () =>
                {
                    // Two attempts in total, with no delay between them.
                    await AuthenticateWithRetry(accountName, completionCallback, 2);
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error starting Google Drive authentication");
                completionCallback(false, ex.Message);
            }
        }

        /// <summary>
        /// Performs authentication with retry logic using the new /Google/Drive path.
        /// </summary>
        private static async Task AuthenticateWithRetry(string accountName, Action<bool, string> completionCallback, int maxRetries)
        {
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    Log.Info($"Starting Google Drive authentication for account: {accountName} (attempt {attempt}/{maxRetries})");

                    // Generate temporary account ID for OAuth flow
                    string tempAccountId = $"new_account_{Guid.NewGuid():N}";

                    // Authenticate and get credentials using GoogleWebAuthorizationBroker
                    var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                        new ClientSecrets
                        {
                            ClientId = ClientId,
                            ClientSecret = ClientSecret
                        },
                        DriveScopes,
                        tempAccountId, // Use temporary ID initially
                        CancellationToken.None,
                        new FileDataStore(GoogleDrivePath, true), // Use new /Google/Drive path
                        null // Use default browser automation
                    );

                    // Create Drive service to get actual email address
                    var driveService = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = credential,
                        ApplicationName = "Thyme"
                    });

                    // Get user information - use the same approach as original code
                    var aboutRequest = driveService.About.Get();
                    aboutRequest.Fields = "user(displayName,emailAddress)";
                    var about = await aboutRequest.ExecuteAsync();

                    string displayName = about.User?.DisplayName ?? "Unknown User";
                    // If the API returns no email, the token stays under the temporary key, and
                    // the account is keyed by that random ID.
                    string actualEmail = about.User?.EmailAddress ?? tempAccountId;
                    
                    Log.Info($"[GoogleDrive] Authenticated as: {displayName} ({actualEmail})");

                    // Move credential from temporary ID to actual email if needed
                    var dataStore = new FileDataStore(GoogleDrivePath, true);
                    
                    // First trigger the credential flow to ensure the token is cached
                    await credential.GetAccessTokenForRequestAsync();
                    
                    // Now move the token to the correct email key
                    var tokenResponse = await dataStore.GetAsync<TokenResponse>(tempAccountId);
                    if (tokenResponse != null)
                    {
                        // The token is written under the email before the temporary entry is
                        // deleted. A failure between the two leaves a duplicate entry rather than
                        // losing the token.
                        await dataStore.StoreAsync<TokenResponse>(actualEmail, tokenResponse);
                        await dataStore.DeleteAsync<TokenResponse>(tempAccountId);
                        Log.Info($"[GoogleDrive] Moved credential from temp ID to actual email: {actualEmail}");

                        // The kept service gets a credential built on the email key, as the restore
                        // path does, so its refreshes write the email's token file.
                        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                        {
                            ClientSecrets = new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                            Scopes = DriveScopes,
                            DataStore = dataStore
                        });
                        driveService.Dispose();
                        driveService = new DriveService(new BaseClientService.Initializer()
                        {
                            HttpClientInitializer = new UserCredential(flow, actualEmail, tokenResponse),
                            ApplicationName = "Thyme"
                        });
                    }

                    // Store in multi-account collections using the actual email
                    _driveServices[actualEmail] = driveService;
                    _authenticatedAccounts[actualEmail] = displayName;
                    
                    // Set as primary account if this is the first one
                    if (_primaryAccountKey == null)
                    {
                        _primaryAccountKey = actualEmail;
                    }
                    
                    _lastTokenRefresh = DateTime.Now;

                    Log.Info($"Google Drive authentication successful for: {displayName} ({actualEmail})");
                    // The "displayName|email" shape is split on the last '|' by
                    // ResolveFileDataStoreKey, so a display name that itself contains '|' still
                    // yields the email.
                    string result = $"{displayName}|{actualEmail}"; // Return display name and email for compatibility
                    completionCallback(true, result);
                    return; // Success - exit retry loop
                }
                catch (Exception ex)
                {
                    Log.Warning($"Authentication attempt {attempt} failed: {ex.Message}");

                    // If this was our last attempt, report failure
                    if (attempt == maxRetries)
                    {
                        completionCallback(false, ex.Message);
                        return;
                    }

                    attempt++;
                }
            }
        }

        /// <summary>
        /// Attempts to restore authentication from stored credentials using the new /Google/Drive path.
        /// </summary>
        private static async Task<bool> TryRestoreAuthenticationCore(string accountName, bool allowUserInteraction)
        {
            try
            {
                if (!allowUserInteraction)
                {
                    // For non-interactive mode, use silent restoration to avoid automatic browser prompts
                    Log.Info("TryRestoreAuthenticationCore: Using silent mode");
                    return await TryRestoreAuthenticationSilentAsync(accountName);
                }
                else
                {
                    // For interactive mode during refresh, only open browser if user explicitly clicked refresh
                    Log.Info("TryRestoreAuthenticationCore: Interactive authorize");
                    // With accountName as the key, the broker reuses a stored token for that key
                    // and opens the browser only if none exists or it cannot be refreshed.
                    var cred = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                        new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                        DriveScopes,
                        accountName,
                        CancellationToken.None,
                        new FileDataStore(GoogleDrivePath, true),
                        null // Use default browser automation only when allowUserInteraction is explicitly true
                    );

                    var driveSvc = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = cred,
                        ApplicationName = "Thyme"
                    });

                    // Verify connection and get user info
                    var aboutRequest = driveSvc.About.Get();
                    aboutRequest.Fields = "user(displayName,emailAddress)";
                    var about = await aboutRequest.ExecuteAsync();

                    // Display name and email fall back to accountName, so a missing user block
                    // still stores the account under the name given.
                    string displayName = about.User?.DisplayName ?? accountName;
                    string actualEmail = about.User?.EmailAddress ?? accountName;
                    
                    Log.Info($"[GoogleDrive] Interactive authentication verified for: {displayName} ({actualEmail})");

                    // Store the authentication using actual email
                    _driveServices[actualEmail] = driveSvc;
                    _authenticatedAccounts[actualEmail] = displayName;
                    
                    if (_primaryAccountKey == null)
                    {
                        _primaryAccountKey = actualEmail;
                    }
                    
                    _lastTokenRefresh = DateTime.Now;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Info($"TryRestoreAuthenticationCore failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Enhanced silent authentication restoration for app startup with comprehensive token handling.
        /// </summary>
        /// <param name="accountName">The account name to restore authentication for</param>
        /// <returns>True if authentication was successfully restored, false otherwise</returns>
        private static async Task<bool> TryRestoreAuthenticationSilentAsync(string accountName)
        {
            try
            {
                Log.Info($"[GoogleDrive] Starting silent authentication restoration for: {accountName}");
                
                // STEP 1: Check if we have stored token
                var dataStore = new FileDataStore(GoogleDrivePath, true);
                
                // Resolve the actual FileDataStore key used. The stored value may include a prefix like
                // "SomeAlias | actual@gmail.com". Try to find the exact key by scanning the FileDataStore directory
                // for token files that match the provided accountName.
                var fileDataStoreKey = await ResolveFileDataStoreKey(dataStore, accountName);

                if (fileDataStoreKey == null)
                {
                    Log.Info($"[GoogleDrive] No stored token found for account: {accountName}");
                    return false;
                }
                
                Log.Info($"[GoogleDrive] Resolved FileDataStore key: {fileDataStoreKey}");
                
                // The token is read again under the resolved key. An entry can be deleted between
                // resolution and this read, which is treated as no stored token.
                var storedToken = await dataStore.GetAsync<TokenResponse>(fileDataStoreKey);
                if (storedToken == null)
                {
                    Log.Info($"[GoogleDrive] No stored token found for resolved key: {fileDataStoreKey}");
                    return false;
                }
                
                Log.Info($"[GoogleDrive] Found stored token, checking expiration...");
                
                // STEP 2: Create credentials using resolved key
                var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                {
                    ClientSecrets = new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                    Scopes = DriveScopes,
                    DataStore = dataStore
                });

                // The credential is built straight from the stored token, so no browser is
                // involved. If the refresh token is invalid, the failure surfaces on the API call
                // below.
                var credential = new UserCredential(flow, fileDataStoreKey, storedToken);

                // STEP 3: Check if token is expired or will expire soon
                bool tokenNeedsRefresh = IsTokenExpiredOrExpiring(storedToken);
                
                if (tokenNeedsRefresh)
                {
                    Log.Info($"[GoogleDrive] Token is expired or expiring, attempting refresh...");
                    try
                    {
                        // A successful refresh writes the new token back to dataStore under
                        // fileDataStoreKey through the flow.
                        await credential.RefreshTokenAsync(CancellationToken.None);
                        Log.Info($"[GoogleDrive] Token refreshed successfully");
                    }
                    catch (Exception refreshEx)
                    {
                        Log.Warning($"[GoogleDrive] Token refresh failed: {refreshEx.Message}");
                        // Don't return false here - try to use existing token anyway
                        // Sometimes the API call will work even if our expiration calculation is wrong
                    }
                }
                
                // STEP 4: Test the API
                var driveSvc = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Thyme"
                });

                Log.Info($"[GoogleDrive] Testing API connection...");
                
                // Verify connection and get user info
                var aboutRequest = driveSvc.About.Get();
                aboutRequest.Fields = "user(displayName,emailAddress)";
                
                var about = await aboutRequest.ExecuteAsync();
                
                string displayName = about.User?.DisplayName ?? accountName;
                // The account is stored under the API's email, not under accountName or the
                // resolved key, so a legacy key becomes email-keyed in memory.
                string actualEmail = about.User?.EmailAddress ?? accountName;
                
                Log.Info($"[GoogleDrive] Silent authentication verified for: {displayName} ({actualEmail})");
                
                // STEP 5: Store the authenticated service using actual email
                _driveServices[actualEmail] = driveSvc;
                _authenticatedAccounts[actualEmail] = displayName;
                
                if (_primaryAccountKey == null)
                {
                    _primaryAccountKey = actualEmail;
                }
                
                _lastTokenRefresh = DateTime.Now;
                
                Log.Info($"[GoogleDrive] Silent authentication successful for: {displayName}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"[GoogleDrive] Silent authentication failed for {accountName}: {ex.Message}");
                
                // Clear any partial state
                if (_driveServices.ContainsKey(accountName))
                {
                    _driveServices[accountName]?.Dispose();
                    _driveServices.Remove(accountName);
                }
                _authenticatedAccounts.Remove(accountName);
                
                if (_primaryAccountKey == accountName)
                {
                    _primaryAccountKey = _authenticatedAccounts.Keys.FirstOrDefault();
                }
                
                return false;
            }
        }
        
        /// <summary>
        /// Checks if a token is expired or will expire within the next 5 minutes
        /// </summary>
        /// <param name="token">The token to check</param>
        /// <returns>True if token needs refresh</returns>
        private static bool IsTokenExpiredOrExpiring(TokenResponse token)
        {
            // With no lifetime recorded there is nothing to compare against, so no pre-emptive
            // refresh is done and the API call decides.
            if (!token.ExpiresInSeconds.HasValue)
            {
                // No expiration data available, assume token is valid
                return false;
            }
            
            // IssuedUtc plus the lifetime gives the expiry time. For example, issued 10:00 UTC
            // with 3600 s expires at 11:00, so from 10:55 onward this returns true.
            var expirationTime = token.IssuedUtc.AddSeconds(token.ExpiresInSeconds.Value);
            var bufferTime = DateTime.UtcNow.AddMinutes(5); // 5 minute buffer
            
            return expirationTime <= bufferTime;
        }

        private static async Task<string> ResolveFileDataStoreKey(FileDataStore dataStore, string accountName)
        {
            try
            {
                Log.Info($"[GoogleDrive] Resolving FileDataStore key for account: {accountName}");

                // Normalize accountName by removing any prefix (e.g., "Thyme | someone@example.com").
                string normalized = accountName ?? string.Empty;
                int pipeIndex = normalized.LastIndexOf('|');
                if (pipeIndex >= 0 && pipeIndex < normalized.Length - 1)
                {
                    normalized = normalized.Substring(pipeIndex + 1).Trim();
                    Log.Info($"[GoogleDrive] Normalized account key to: {normalized}");
                }

                // Check normalized key first
                try
                {
                    // A whitespace-only normalized name is never used as a store key.
                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        var t = await dataStore.GetAsync<TokenResponse>(normalized);
                        if (t != null)
                        {
                            Log.Info($"[GoogleDrive] Direct key match found (normalized): {normalized}");
                            return normalized;
                        }
                    }
                }
                catch (Exception directEx)
                {
                    Log.Warning($"[GoogleDrive] Direct normalized key lookup failed: {directEx.Message}");
                }

                // Then try the original raw accountName
                try
                {
                    // The raw name is tried only when normalization actually changed it, which
                    // avoids a duplicate lookup.
                    if (!string.Equals(accountName, normalized, StringComparison.Ordinal))
                    {
                        var t2 = await dataStore.GetAsync<TokenResponse>(accountName);
                        if (t2 != null)
                        {
                            Log.Info($"[GoogleDrive] Direct key match found (raw): {accountName}");
                            return accountName;
                        }
                    }
                }
                catch (Exception directEx2)
                {
                    Log.Warning($"[GoogleDrive] Direct raw key lookup failed: {directEx2.Message}");
                }

                // Some flows generate a default account name based on the machine user (e.g. "User's Google Drive").
                // Try that pattern if the normalized value didn't work.
                try
                {
                    // This is a user-name-based key tried as a fallback. It is skipped when it
                    // equals either name already tried.
                    var generatedAccountName = Environment.UserName + "'s Google Drive";
                    if (!string.Equals(generatedAccountName, normalized, StringComparison.Ordinal) && !string.Equals(generatedAccountName, accountName, StringComparison.Ordinal))
                    {
                        var t3 = await dataStore.GetAsync<TokenResponse>(generatedAccountName);
                        if (t3 != null)
                        {
                            Log.Info($"[GoogleDrive] Generated account name match found: {generatedAccountName}");
                            return generatedAccountName;
                        }
                    }
                }
                catch (Exception genEx)
                {
                    Log.Warning($"[GoogleDrive] Generated name lookup failed: {genEx.Message}");
                }

                // Finally, scan the FileDataStore directory and inspect token files to match the account by display name or email
                if (Directory.Exists(GoogleDrivePath))
                {
                    Log.Info($"[GoogleDrive] Scanning FileDataStore directory for token files...");
                    // This pattern matches any file with "TokenResponse" in its name. The prefix
                    // check below filters to the store's own token files.
                    var files = Directory.GetFiles(GoogleDrivePath, "*TokenResponse*", SearchOption.TopDirectoryOnly);
                    Log.Info($"[GoogleDrive] Found {files.Length} potential token files");
                    
                    foreach (var f in files)
                    {
                        try
                        {
                            var fileName = Path.GetFileName(f);
                            if (fileName.StartsWith("Google.Apis.Auth.OAuth2.Responses.TokenResponse-"))
                            {
                                var potentialAccountName = fileName.Substring("Google.Apis.Auth.OAuth2.Responses.TokenResponse-".Length);
                                if (potentialAccountName.EndsWith(".json"))
                                {
                                    // The 5 removed characters are ".json".
                                    potentialAccountName = potentialAccountName.Substring(0, potentialAccountName.Length - 5);
                                }
                                
                                // Try to load the token and check if it matches our account
                                var testToken = await dataStore.GetAsync<TokenResponse>(potentialAccountName);
                                if (testToken != null)
                                {
                                    // Verify this token belongs to the account we're looking for
                                    if (await ValidateTokenForAccount(dataStore, potentialAccountName, testToken, normalized))
                                    {
                                        Log.Info($"[GoogleDrive] Validated token match found: {potentialAccountName}");
                                        return potentialAccountName;
                                    }
                                }
                            }
                        }
                        catch (Exception fileEx)
                        {
                            Log.Warning($"[GoogleDrive] Error processing token file {f}: {fileEx.Message}");
                            continue;
                        }
                    }
                }

                Log.Warning($"[GoogleDrive] No FileDataStore key found for account: {accountName}");
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"[GoogleDrive] Error resolving FileDataStore key for account: {accountName}");
                // All failures return null, which callers treat as no stored token.
                return null;
            }
        }

        /// <summary>
        /// Validates that a token belongs to the expected account by checking the user info
        /// </summary>
        /// <param name="dataStore">The FileDataStore instance</param>
        /// <param name="fileDataStoreKey">The key used to store the token</param>
        /// <param name="token">The token to validate</param>
        /// <param name="expectedAccountName">The expected account name to match</param>
        /// <returns>True if token belongs to expected account</returns>
        private static async Task<bool> ValidateTokenForAccount(FileDataStore dataStore, string fileDataStoreKey, TokenResponse token, string expectedAccountName)
        {
            try
            {
                var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                {
                    ClientSecrets = new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                    Scopes = DriveScopes,
                    DataStore = dataStore
                });

                // A refresh triggered during this check writes back to the store under
                // fileDataStoreKey, so validation can update stored tokens.
                var credential = new UserCredential(flow, fileDataStoreKey, token);
                var tempDriveService = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Thyme"
                });

                var aboutRequest = tempDriveService.About.Get();
                aboutRequest.Fields = "user(displayName,emailAddress)";
                
                var about = await aboutRequest.ExecuteAsync();
                
                string actualDisplayName = about.User?.DisplayName ?? "";
                string actualEmail = about.User?.EmailAddress ?? "";
                
                // Check if either display name or email matches the expected account name
                bool matches = string.Equals(actualDisplayName, expectedAccountName, StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(actualEmail, expectedAccountName, StringComparison.OrdinalIgnoreCase) ||
                              actualDisplayName.Contains(expectedAccountName) ||
                              expectedAccountName.Contains(actualDisplayName);
                
                Log.Info($"[GoogleDrive] Token validation - Expected: '{expectedAccountName}', Actual: '{actualDisplayName}' ({actualEmail}), Match: {matches}");
                
                // Clean up temp service
                tempDriveService.Dispose();
                
                return matches;
            }
            catch (Exception ex)
            {
                Log.Warning($"[GoogleDrive] Token validation failed for key '{fileDataStoreKey}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Scans the FileDataStore directory for stored token files and extracts the account keys.
        /// </summary>
        /// <returns>List of discovered account keys based on token file names.</returns>
        internal static List<string> DiscoverAccountsFromFileDataStore()
        {
            var discovered = new List<string>();
            try
            {
                if (!Directory.Exists(GoogleDrivePath))
                {
                    Log.Info($"[GoogleDrive] FileDataStore path does not exist: {GoogleDrivePath}");
                    return discovered;
                }

                // Token files are stored with the TokenResponse prefix followed by the store key.
                const string tokenPrefix = "Google.Apis.Auth.OAuth2.Responses.TokenResponse-";

                // FileDataStore writes its token files without an extension. Only top-level files
                // are searched, and the search matches the prefix case-insensitively on Windows.
                // The ordinal StartsWith below drops any file whose case differs.
                string[] candidateFiles = Directory.GetFiles(GoogleDrivePath, tokenPrefix + "*", SearchOption.TopDirectoryOnly);
                Log.Info($"[GoogleDrive] DiscoverAccountsFromFileDataStore: found {candidateFiles.Length} token file(s)");

                foreach (var filePath in candidateFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileName(filePath) ?? string.Empty;
                        if (!fileName.StartsWith(tokenPrefix, StringComparison.Ordinal))
                            continue;

                        string candidateKey = fileName.Substring(tokenPrefix.Length);
                        if (candidateKey.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                            candidateKey = candidateKey.Substring(0, candidateKey.Length - 5);

                        // Add the key only if not already present
                        if (!string.IsNullOrWhiteSpace(candidateKey) && !discovered.Contains(candidateKey, StringComparer.OrdinalIgnoreCase))
                        {
                            discovered.Add(candidateKey);
                            Log.Info($"[GoogleDrive] Discovered stored account key: {candidateKey}");
                        }
                    }
                    catch (Exception fileEx)
                    {
                        Log.Warning($"[GoogleDrive] Error processing token file '{filePath}': {fileEx.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[GoogleDrive] Error discovering accounts from FileDataStore: {ex.Message}");
            }

            return discovered;
        }

        /// <summary>
        /// Revokes authentication and clears stored credentials using the new /Google/Drive path.
        /// </summary>
        public static void RevokeCredential(string accountName, Action<bool> completionCallback)
        {
            try
            {
                Task.Run(async () =>
                {
                    try
                    {
                        // Clear stored credentials
                        var dataStore = new FileDataStore(GoogleDrivePath, true);
                        // DeleteAsync removes only the stored entry for this exact key. A token
                        // kept under an older or resolved key stays on disk.
                        await dataStore.DeleteAsync<TokenResponse>(accountName);
                        
                        // Clear all multi-account collections
                        foreach (var service in _driveServices.Values)
                        {
                            service?.Dispose();
                        }
                        _driveServices.Clear();
                        _authenticatedAccounts.Clear();
                        _primaryAccountKey = null;
                        _lastTokenRefresh = DateTime.MinValue;
                        
                        completionCallback(true);
                    }
                    catch (Exception)
                    {
                        completionCallback(false);
                    }
                });
            }
            catch (Exception)
            {
                completionCallback(false);
            }
        }

        #region Startup Authentication Management

        /// <summary>
        /// Tracks whether startup authentication has been completed to prevent multiple executions
        /// </summary>
        private static bool _startupCompleted = false;
        
        /// <summary>
        /// Lock object for thread-safe startup completion checking
        /// </summary>
        private static readonly object _startupLock = new object();

        /// <summary>
        /// Performs comprehensive startup authentication restoration for all stored Google Drive accounts.
        /// Thyme.InitReactions starts it once Thyme.Reactions is set, because it reads the FileExplorer preferences.
        /// </summary>
        /// <returns>Task that completes when startup authentication restoration is done</returns>
        public static async Task PerformStartupAuthenticationAsync()
        {
            // The flag is set before the work begins, so concurrent or repeated calls return at
            // once, even if this run later fails. Only ResetStartupFlag allows a retry.
            lock (_startupLock)
            {
                if (_startupCompleted)
                {
                    Log.Info("[GoogleDrive] Startup authentication already completed, skipping");
                    return;
                }
                // The await cannot happen inside lock, so the flag is claimed here and the
                // restoration runs outside the lock.
                _startupCompleted = true;
            }

            try
            {
                Log.Info("[GoogleDrive] Starting multi-account authentication restoration process");
                
                // Find the FileExplorer reaction
                var fileExplorerReaction = GetFileExplorerReaction();
                var preferences = fileExplorerReaction?.Prefs as ReactionFileExplorerPrefs;
                
                if (preferences != null)
                {
                    Log.Info("[GoogleDrive] Found FileExplorer reaction with preferences");
                    
                    // Process multiple accounts using GoogleDriveAccountsList
                    if (preferences.GoogleDriveAccountsList != null && preferences.GoogleDriveAccountsList.Count > 0)
                    {
                        Log.Info($"[GoogleDrive] Found {preferences.GoogleDriveAccountsList.Count} stored accounts for restoration");
                        
                        int successCount = 0;
                        int failureCount = 0;
                        
                        // Accounts are restored one after another. Each failure is counted and the
                        // loop goes on, so one bad token does not block the rest.
                        foreach (var accountKey in preferences.GoogleDriveAccountsList)
                        {
                            if (string.IsNullOrEmpty(accountKey))
                                continue;
                                
                            Log.Info($"[GoogleDrive] Attempting silent restoration for account: {accountKey}");
                            
                            try
                            {
                                // Attempt silent authentication restoration for each account
                                var result = await TryRestoreAuthenticationAsync(accountKey, false);
                                
                                if (result.Success)
                                {
                                    Log.Info($"[GoogleDrive] Startup authentication successful for: {result.UserDisplayName} ({accountKey})");
                                    successCount++;
                                }
                                else
                                {
                                    Log.Warning($"[GoogleDrive] Startup authentication failed for {accountKey}: {result.Message}");
                                    failureCount++;
                                    // Continue with other accounts instead of clearing everything
                                }
                            }
                            catch (Exception accountEx)
                            {
                                Log.Exception(accountEx, $"[GoogleDrive] Error during startup authentication for account: {accountKey}");
                                failureCount++;
                                // Continue with other accounts instead of failing completely
                            }
                        }
                        
                        Log.Info($"[GoogleDrive] Multi-account startup restoration completed: {successCount} successful, {failureCount} failed");
                        
                        // Update state if any accounts were successfully restored
                        if (successCount > 0)
                        {
                            // Synchronize preferences with successfully authenticated accounts
                            SynchronizeAccountsList(preferences);
                            
                            RefreshState(preferences);
                            // The event is raised here explicitly, even though RefreshState may
                            // already have raised it, so subscribers can get it twice.
                            StateChanged?.Invoke(CurrentState);
                            
                            // Save synchronized preferences
                            SavePreferencesImmediate(preferences);
                            
                            Log.Info($"[GoogleDrive] Startup authentication completed - {_driveServices.Count} accounts authenticated");
                        }
                    }
                    else
                    {
                        Log.Info("[GoogleDrive] No accounts in preferences; attempting discovery from FileDataStore");
                        
                        // Ensure preferences list exists
                        if (preferences.GoogleDriveAccountsList == null)
                        {
                            // Creating the list first lets discovered keys be added and saved.
                            // Without it, the list stays null and nothing is restored.
                            preferences.GoogleDriveAccountsList = new System.Collections.ObjectModel.ObservableCollection<string>();
                        }

                        // Discover account keys from the FileDataStore directory
                        var discoveredAccounts = DiscoverAccountsFromFileDataStore();
                        foreach (var key in discoveredAccounts)
                        {
                            if (!string.IsNullOrEmpty(key) && !preferences.GoogleDriveAccountsList.Contains(key))
                            {
                                preferences.GoogleDriveAccountsList.Add(key);
                            }
                        }

                        if (preferences.GoogleDriveAccountsList.Count > 0)
                        {
                            Log.Info($"[GoogleDrive] Seeded {preferences.GoogleDriveAccountsList.Count} account(s) from FileDataStore; proceeding with restoration");
                            // Discovered keys are saved before restoration, so they persist even
                            // if every restore fails. The removal step below runs only when at
                            // least one restore succeeds.
                            SavePreferencesImmediate(preferences);

                            int successCount = 0;
                            int failureCount = 0;

                            foreach (var accountKey in preferences.GoogleDriveAccountsList)
                            {
                                if (string.IsNullOrEmpty(accountKey))
                                    continue;

                                try
                                {
                                    var result = await TryRestoreAuthenticationAsync(accountKey, false);
                                    if (result.Success)
                                    {
                                        Log.Info($"[GoogleDrive] Startup authentication successful for: {result.UserDisplayName} ({accountKey})");
                                        successCount++;
                                    }
                                    else
                                    {
                                        Log.Warning($"[GoogleDrive] Startup authentication failed for {accountKey}: {result.Message}");
                                        failureCount++;
                                    }
                                }
                                catch (Exception accountEx)
                                {
                                    Log.Exception(accountEx, $"[GoogleDrive] Error during startup authentication for account: {accountKey}");
                                    failureCount++;
                                }
                            }

                            Log.Info($"[GoogleDrive] Startup restoration after discovery: {successCount} successful, {failureCount} failed");

                            if (successCount > 0)
                            {
                                // The same rule applies as on the first path: failed keys are
                                // dropped only when at least one restore succeeded.
                                SynchronizeAccountsList(preferences);
                                RefreshState(preferences);
                                StateChanged?.Invoke(CurrentState);
                                SavePreferencesImmediate(preferences);
                            }
                        }
                        else
                        {
                            Log.Warning("[GoogleDrive] No accounts discovered in FileDataStore; skipping startup restoration");
                        }
                    }
                }
                else
                {
                    Log.Info("[GoogleDrive] Could not access FileExplorer reaction or preferences");
                }

                Log.Info("[GoogleDrive] Startup authentication process completed");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error during startup authentication restoration");
                // Don't throw - we don't want to crash the application due to auth issues
            }
        }

        /// <summary>
        /// Resets the startup flag so that startup authentication can run again.
        /// </summary>
        public static void ResetStartupFlag()
        {
            lock (_startupLock)
            {
                // Clearing the flag lets PerformStartupAuthenticationAsync run again. It does not
                // clear the already restored accounts, which a second run will overwrite by key.
                _startupCompleted = false;
                Log.Info("[GoogleDrive] Startup flag reset");
            }
        }

        /// <summary>
        /// Finds the FileExplorer reaction among the loaded reactions.
        /// </summary>
        /// <returns>The FileExplorer reaction, or null if it is not available</returns>
        private static ReactionFileExplorer GetFileExplorerReaction()
        {
            try
            {
                if (Thyme.Reactions == null)
                {
                    Log.Warning("[GoogleDrive] Thyme.Reactions is null");
                    return null;
                }

                // Only the first FileExplorer reaction is used. Its Prefs are cast in the caller
                // and may be null.
                var fileExplorerReaction = Thyme.Reactions.OfType<ReactionFileExplorer>().FirstOrDefault();
                Log.Info($"[GoogleDrive] FileExplorer reaction found: {fileExplorerReaction != null}");
                return fileExplorerReaction;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error getting FileExplorer reaction");
                return null;
            }
        }

        /// <summary>
        /// Synchronizes preferences with the current authentication state, ensuring that
        /// preferences reflect the actual authentication status and vice versa.
        /// </summary>
        /// <param name="preferences">The preferences object to synchronize</param>
        /// <param name="save">Whether to save preferences immediately after synchronization</param>
        public static void SynchronizeWithAuthenticationState(ReactionFileExplorerPrefs preferences, bool save = true)
        {
            if (preferences == null)
            {
                Log.Warning("[GoogleDrive] Cannot synchronize preferences - preferences object is null");
                return;
            }

            var currentState = CurrentState;
            
            Log.Info($"[GoogleDrive] Synchronizing preferences with authentication state: {currentState}");

            // If authentication state shows authenticated but preferences don't reflect it
            if (currentState.IsAuthenticated && !preferences.HasGoogleDriveAccount)
            {
                Log.Info("[GoogleDrive] API is authenticated but preferences don't reflect it - updating preferences");
                UpdateAccountPreferences(preferences, true, currentState.AuthenticatedAccount, save);
                return;
            }

            // If preferences indicate authentication but the API state shows not authenticated
            if (preferences.HasGoogleDriveAccount && !currentState.IsAuthenticated)
            {
                Log.Info("[GoogleDrive] Preferences indicate authentication but API doesn't - clearing preferences");
                // Clearing empties the whole accounts list, not just the mismatched account.
                ClearAccountPreferences(preferences, save);
                return;
            }

            // If both are authenticated but with different account information
            if (currentState.IsAuthenticated && preferences.HasGoogleDriveAccount && 
                preferences.GoogleDriveAccountName != currentState.AuthenticatedAccount)
            {
                Log.Info("[GoogleDrive] Account names don't match - updating preferences with API account name");
                UpdateAccountPreferences(preferences, true, currentState.AuthenticatedAccount, save);
            }
        }

        #endregion
        
        #region Operation Reactor Pattern Methods
        
        /// <summary>
        /// Updates the authentication state and fires state change event if necessary.
        /// </summary>
        /// <param name="newState">The new authentication state</param>
        private static void UpdateState(GoogleDriveAuthenticationState newState)
        {
            GoogleDriveAuthenticationState oldState;
            
            lock (_stateLock)
            {
                oldState = _currentState.Clone();
                // The new state is stored as given, not cloned. A caller that keeps newState and
                // changes it later would change the cached state.
                _currentState = newState;
            }
            
            // Only fire event if state actually changed
            if (!StatesEqual(oldState, newState))
            {
                Log.Info($"[GoogleDrive] Authentication state changed: {newState}");
                StateChanged?.Invoke(newState.Clone());
            }
        }
        
        /// <summary>
        /// Compares two authentication states for equality (for event firing optimization).
        /// </summary>
        public static bool StatesEqual(GoogleDriveAuthenticationState state1, GoogleDriveAuthenticationState state2)
        {
            // LastUpdated, LastTokenRefresh and IsInitialized are ignored, so a change in any of
            // them alone raises no event.
            return state1.IsAuthenticated == state2.IsAuthenticated &&
                   state1.HasStoredAccount == state2.HasStoredAccount &&
                   state1.AuthenticatedAccount == state2.AuthenticatedAccount &&
                   state1.StoredAccountName == state2.StoredAccountName;
        }
        
        #endregion
        
        #region Preference Management Methods
        
        /// <summary>
        /// Updates Google Drive account preferences and optionally saves them immediately.
        /// Ensures preference synchronization with authentication state.
        /// </summary>
        /// <param name="preferences">The preferences object to update</param>
        /// <param name="hasAccount">Whether an account is authenticated</param>
        /// <param name="accountName">The account name (or empty if no account)</param>
        /// <param name="save">Whether to save preferences immediately (default: true)</param>
        /// <returns>True if preferences were updated successfully</returns>
        public static bool UpdateAccountPreferences(ReactionFileExplorerPrefs preferences, bool hasAccount, string accountName, bool save = true)
        {
            if (preferences == null)
            {
                Log.Warning("[GoogleDrive] Cannot update preferences - preferences object is null");
                return false;
            }

            Log.Info($"Updating preferences: HasAccount={hasAccount}, AccountName='{accountName}'");

            bool preferencesUpdated = false;
            
            if (hasAccount && !String.IsNullOrEmpty(accountName))
            {
                // The account name serves as both the list key and the display name.
                preferencesUpdated = AddAccountToPreferences(preferences, accountName, accountName);
            }
            else if (!hasAccount && !String.IsNullOrEmpty(accountName))
            {
                RemoveAccountFromPreferences(preferences, accountName);
            }

            // State is published at once, while the save itself may be deferred by the batch
            // timer.
            RefreshState(null, hasAccount, accountName ?? "");
            
            if (save)
            {
                // The batched save re-applies the same add or remove when the timer fires. That is
                // harmless because adding and removing are both idempotent on the list.
                ScheduleAccountPreferenceSave(preferences, hasAccount, accountName ?? "");
            }
            
            return preferencesUpdated;
        }
        
        /// <summary>
        /// Immediately saves preferences without batching (for critical updates).
        /// </summary>
        /// <param name="preferences">The preferences object to save</param>
        public static void SavePreferencesImmediate(ReactionFileExplorerPrefs preferences)
        {
            if (preferences == null)
            {
                Log.Warning("[GoogleDrive] Cannot save preferences - preferences object is null");
                return;
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            try
            {
                Log.Info($"Saving preferences immediately: HasAccount={preferences.HasGoogleDriveAccount}, AccountName='{preferences.GoogleDriveAccountName}'");
                // Failures are only logged. A caller cannot tell whether the save happened.
                Thyme.Saves.SavePref(preferences);
                Log.Info("Preferences saved successfully");
                
                // Log performance
                Log.Info($"Immediate preference save took {stopwatch.Elapsed.TotalMilliseconds:F1}ms");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Failed to save preferences immediately");
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Synchronizes the saved accounts list with the currently authenticated accounts
        /// </summary>
        public static void SynchronizeAccountsList(ReactionFileExplorerPrefs preferences)
        {
            if (preferences?.GoogleDriveAccountsList == null)
                return;

            var authenticatedAccounts = GetAuthenticatedAccounts();
            var savedAccounts = new List<string>(preferences.GoogleDriveAccountsList);

            Log.Info($"[GoogleDrive] Synchronizing accounts list - Auth: {authenticatedAccounts.Count}, Prefs: {savedAccounts.Count}");

            // Remove accounts that are no longer authenticated
            foreach (var savedAccount in savedAccounts)
            {
                // Comparison is ordinal and case-sensitive here, unlike discovery, so a saved key
                // differing only in case from the email is removed and the email added.
                if (!authenticatedAccounts.Contains(savedAccount))
                {
                    preferences.GoogleDriveAccountsList.Remove(savedAccount);
                    Log.Info($"[GoogleDrive] Removed unauthenticated account from preferences: {savedAccount}");
                }
            }

            // Add any authenticated accounts that aren't in the preferences
            foreach (var authAccount in authenticatedAccounts)
            {
                if (!preferences.GoogleDriveAccountsList.Contains(authAccount))
                {
                    preferences.GoogleDriveAccountsList.Add(authAccount);
                    Log.Info($"[GoogleDrive] Added authenticated account to preferences: {authAccount}");
                }
            }

            // Also add to saved accounts if missing (for compatibility)
            foreach (var authAccount in authenticatedAccounts)
            {
                if (!preferences.GoogleDriveAccountsList.Contains(authAccount))
                {
                    preferences.GoogleDriveAccountsList.Add(authAccount);
                    Log.Info($"[GoogleDrive] Added authenticated account to preferences: {authAccount}");
                }
            }
        }

        /// <summary>
        /// Gets performance statistics for preference batching
        /// </summary>
        public static (int TotalSaves, int BatchedSaves, int PendingSaves, double BatchingEfficiency) GetBatchingStats()
        {
            int total = _totalSaves;
            int batched = _batchedSaves;
            int pending = _pendingSaves.Count;
            // Efficiency is batched saves as a percentage of total requests. For example, 3
            // batched of 4 requested gives 75.0, and zero requests gives 0.0.
            double efficiency = total > 0 ? ((double)batched / total) * 100.0 : 0.0;
            
            return (total, batched, pending, efficiency);
        }
        
        /// <summary>
        /// Adds an account to the saved accounts list
        /// </summary>
        public static bool AddAccountToPreferences(ReactionFileExplorerPrefs preferences, string accountKey, string displayName)
        {
            if (preferences?.GoogleDriveAccountsList == null)
                return false;

            // Check if account already exists
            if (!preferences.GoogleDriveAccountsList.Contains(accountKey))
            {
                preferences.GoogleDriveAccountsList.Add(accountKey);
                Log.Info($"[GoogleDrive] Added account to preferences: {accountKey} ({displayName})");
                return true;
            }
            else
            {
                Log.Info($"[GoogleDrive] Account already exists in preferences: {accountKey} ({displayName})");
                return false;
            }
        }

        /// <summary>
        /// Removes an account from the saved accounts list
        /// </summary>
        public static void RemoveAccountFromPreferences(ReactionFileExplorerPrefs preferences, string accountKey)
        {
            if (preferences?.GoogleDriveAccountsList == null)
                return;

            if (preferences.GoogleDriveAccountsList.Remove(accountKey))
            {
                Log.Info($"[GoogleDrive] Removed account from preferences: {accountKey}");
            }
        }
        
        /// <summary>
        /// Handles successful authentication by updating preferences with corrected account information.
        /// </summary>
        /// <param name="preferences">The preferences object to update</param>
        /// <param name="userDisplayName">The user's display name from Google Drive API</param>
        /// <returns>True if preferences were updated with correct account name</returns>
        public static bool HandleAuthenticationSuccess(ReactionFileExplorerPrefs preferences, string userDisplayName)
        {
            Log.Info($"[GoogleDrive] Handling authentication success for: {userDisplayName}");
            return UpdateAccountPreferences(preferences, true, userDisplayName, true);
        }

        /// <summary>
        /// Handles authentication failure by clearing preferences.
        /// </summary>
        /// <param name="preferences">The preferences object to clear</param>
        /// <param name="errorMessage">The authentication failure message</param>
        public static void HandleAuthenticationFailure(ReactionFileExplorerPrefs preferences, string errorMessage)
        {
            Log.Info($"[GoogleDrive] Handling authentication failure: {errorMessage}");
            ClearAccountPreferences(preferences, true);
        }

        /// <summary>
        /// Handles authentication restoration failure by clearing preferences.
        /// </summary>
        /// <param name="preferences">The preferences object to clear</param>
        /// <param name="errorMessage">The restoration failure message</param>
        public static void HandleRestorationFailure(ReactionFileExplorerPrefs preferences, string errorMessage)
        {
            Log.Info($"[GoogleDrive] Handling restoration failure: {errorMessage}");
            ClearAccountPreferences(preferences, true);
        }

        /// <summary>
        /// Clears all Google Drive account preferences.
        /// </summary>
        /// <param name="preferences">The preferences object to clear</param>
        /// <param name="save">Whether to save preferences immediately after clearing</param>
        public static void ClearAccountPreferences(ReactionFileExplorerPrefs preferences, bool save = true)
        {
            if (preferences == null)
            {
                Log.Warning("[GoogleDrive] Cannot clear preferences - preferences object is null");
                return;
            }

            Log.Info("[GoogleDrive] Clearing Google Drive account preferences");
            
            // Clear the accounts list
            preferences.GoogleDriveAccountsList?.Clear();

            // The published state also loses any stored account, so the interface shows signed
            // out.
            RefreshState(null, false, "");

            if (save)
            {
                SavePreferencesImmediate(preferences);
            }
        }

        /// <summary>
        /// Applies and saves all pending preference saves at once.
        /// </summary>
        private static void ProcessBatchedSaves()
        {
            if (_pendingSaves.IsEmpty)
            {
                return;
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int processedCount = 0;

            try
            {
                // The snapshot is taken, then the dictionary is cleared. A save queued between the
                // two calls is lost without being processed.
                var pendingItems = _pendingSaves.ToArray();
                _pendingSaves.Clear();

                foreach (var kvp in pendingItems)
                {
                    var pendingSave = kvp.Value;
                    try
                    {
                        if (pendingSave.HasAccountUpdate)
                        {
                            UpdateAccountPreferencesImmediate(pendingSave.Preferences, pendingSave.HasGoogleDriveAccount, pendingSave.GoogleDriveAccountName);
                        }
                        processedCount++;
                        // This counter is updated without Interlocked, unlike the timer path, so
                        // concurrent flushes can miscount.
                        _batchedSaves++;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"[GoogleDrive] Error processing batched save for key: {kvp.Key}");
                    }
                }

                stopwatch.Stop();
                if (processedCount > 0)
                {
                    Log.Info($"[GoogleDrive] Processed {processedCount} batched saves in {stopwatch.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error during batch processing");
            }
        }

        /// <summary>
        /// Updates account preferences and saves them right away, bypassing the batch.
        /// </summary>
        private static bool UpdateAccountPreferencesImmediate(ReactionFileExplorerPrefs preferences, bool hasAccount, string accountName)
        {
            bool preferencesUpdated = false;

            if (hasAccount && !String.IsNullOrEmpty(accountName))
            {
                preferencesUpdated = AddAccountToPreferences(preferences, accountName, accountName);
            }
            else if (!hasAccount && !String.IsNullOrEmpty(accountName))
            {
                RemoveAccountFromPreferences(preferences, accountName);
            }

            RefreshState(null, hasAccount, accountName ?? "");
            // Each item saves immediately, so one flush makes one write per pending preferences
            // object.
            SavePreferencesImmediate(preferences);

            return preferencesUpdated;
        }

        /// <summary>
        /// Stops the batch timer and flushes any pending preference saves.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                Log.Info("[GoogleDrive] Shutting down preference management system");
                // The timer is stopped first so its callback cannot run alongside the flush below.
                StopBatchTimer();
                // This calls the parameterless overload, which snapshots and clears, rather than
                // the timer's callback overload.
                ProcessBatchedSaves();
                Log.Info("[GoogleDrive] Preference management shutdown completed");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error during preference management shutdown");
            }
        }
        
        /// <summary>
        /// Saves preference update with batching to optimize I/O performance.
        /// Critical updates (authentication state changes) are saved immediately.
        /// </summary>
        /// <param name="preferences">Preferences to save</param>
        /// <param name="hasAccount">Whether an account is authenticated</param>
        /// <param name="accountName">Authenticated account name</param>
        private static void ScheduleAccountPreferenceSave(ReactionFileExplorerPrefs preferences, bool hasAccount, string accountName)
        {
            if (preferences == null)
            {
                Log.Warning("[GoogleDrive] Cannot schedule preference save - preferences object is null");
                return;
            }
            
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            try
            {
                // The key is the object's hash code. Two distinct preference objects with equal
                // hash codes would overwrite each other's pending save.
                var preferenceKey = GetPreferenceKey(preferences);
                
                // Create or update pending save
                var pendingSave = new PendingSave
                {
                    Preferences = preferences,
                    RequestedAt = DateTime.Now,
                    HasAccountUpdate = true,
                    HasGoogleDriveAccount = hasAccount,
                    GoogleDriveAccountName = accountName
                };
                
                // The newest request replaces any pending one for the same object. Only the last
                // hasAccount and name requested before the flush are applied.
                _pendingSaves.AddOrUpdate(preferenceKey, pendingSave, (key, existing) =>
                {
                    // Update existing pending save with new values
                    Log.Info($"ScheduleAccountPreferenceSave: Updating existing pending save for {key}");
                    return pendingSave;
                });
                
                Log.Info($"ScheduleAccountPreferenceSave: Scheduled save for HasAccount={hasAccount}, AccountName='{accountName}'");
                
                // Start batch timer if not already running
                StartBatchTimer();
                
                System.Threading.Interlocked.Increment(ref _totalSaves);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error scheduling batched preference save");
                // Fallback to immediate save on error
                try
                {
                    // The fallback passes save=false to avoid scheduling again, which would likely
                    // fail the same way. The explicit save that follows performs the write.
                    UpdateAccountPreferences(preferences, hasAccount, accountName, false);
                    SavePreferencesImmediate(preferences);
                }
                catch (Exception fallbackEx)
                {
                    Log.Exception(fallbackEx, "[GoogleDrive] Fallback immediate save also failed");
                }
            }
            finally
            {
                Log.Info($"Schedule preference save took {stopwatch.Elapsed.TotalMilliseconds:F1}ms");
            }
        }
        
        /// <summary>
        /// Generates a key for preference save batching based on the preferences object.
        /// </summary>
        /// <param name="preferences">Preferences object</param>
        /// <returns>Unique key for batching</returns>
        private static string GetPreferenceKey(ReactionFileExplorerPrefs preferences)
        {
            // Use the preferences object hash code as key (simple approach)
            return preferences.GetHashCode().ToString();
        }
        
        /// <summary>
        /// Starts the batch timer for processing pending saves.
        /// </summary>
        private static void StartBatchTimer()
        {
            lock (_timerLock)
            {
                if (!_timerActive)
                {
                    // The delay fires once, with an infinite period, so the timer must be re-armed
                    // by the next schedule call.
                    _batchTimer.Change(GoogleDriveConfig.PreferenceSaveBatchDelay, Timeout.InfiniteTimeSpan);
                    // The flag is set under _timerLock. A schedule call made after the callback
                    // stops the timer arms a new one.
                    _timerActive = true;
                    Log.Info($"StartBatchTimer: Timer started with {GoogleDriveConfig.PreferenceSaveBatchDelay.TotalMilliseconds}ms delay");
                }
            }
        }
        
        /// <summary>
        /// Stops the batch timer.
        /// </summary>
        private static void StopBatchTimer()
        {
            lock (_timerLock)
            {
                if (_timerActive)
                {
                    _batchTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _timerActive = false;
                    Log.Info($"StopBatchTimer: Timer stopped");
                }
            }
        }
        
        /// <summary>
        /// Processes all batched preference saves.
        /// </summary>
        private static void ProcessBatchedSaves(object state)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int processedCount = 0;
            
            try
            {
                // The timer is disarmed first so a request arriving during processing starts a
                // fresh timer rather than being skipped.
                StopBatchTimer();
                
                Log.Info($"ProcessBatchedSaves: Starting batch processing of {_pendingSaves.Count} pending saves");
                
                // Get all pending saves
                var pendingList = new List<string>();
                // Enumerating a ConcurrentDictionary tolerates concurrent additions, but an entry
                // replaced during processing can have its newer value removed below without being
                // applied.
                foreach (var kvp in _pendingSaves)
                {
                    try
                    {
                        var pendingSave = kvp.Value;
                        
                        // Apply account update if needed
                        if (pendingSave.HasAccountUpdate)
                        {
                            Log.Info($"ProcessBatchedSaves: Applying account update - HasAccount={pendingSave.HasGoogleDriveAccount}, AccountName='{pendingSave.GoogleDriveAccountName}'");
                            // This applies the list change and publishes state again, even though
                            // UpdateAccountPreferences already did both when it queued the save.
                            UpdateAccountPreferences(pendingSave.Preferences, pendingSave.HasGoogleDriveAccount, pendingSave.GoogleDriveAccountName, false);
                            SavePreferencesImmediate(pendingSave.Preferences);
                        }
                        
                        pendingList.Add(kvp.Key);
                        processedCount++;
                        
                        Log.Info($"ProcessBatchedSaves: Processed save for {kvp.Key}");
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"[GoogleDrive] Error processing batched save for {kvp.Key}");
                        // Remove problematic entry to prevent infinite retries
                        pendingList.Add(kvp.Key);
                    }
                }
                
                // Remove processed items from pending saves
                foreach (var key in pendingList)
                {
                    // Only keys seen in this pass are removed. Entries added under new keys during
                    // the pass stay queued for the next timer.
                    _pendingSaves.TryRemove(key, out _);
                }
                
                // Update performance counter
                System.Threading.Interlocked.Add(ref _batchedSaves, processedCount);
                
                Log.Info($"ProcessBatchedSaves: Completed processing {processedCount} saves");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error in ProcessBatchedSaves");
            }
            finally
            {
                stopwatch.Stop();
                Log.Info($"Process {processedCount} batched saves took {stopwatch.Elapsed.TotalMilliseconds:F1}ms");
            }
        }
        
        /// <summary>
        /// Shuts down preference management, processes pending saves, and disposes resources.
        /// </summary>
        public static void ShutdownPreferenceManager()
        {
            try
            {
                Log.Info("GoogleDriveAuthenticationService: Shutting down preference manager");
                
                // Process any remaining pending saves
                if (_pendingSaves.Count > 0)
                {
                    // A direct call while a timer callback is running can process the same entries
                    // twice. The only effect is a repeated save.
                    ProcessBatchedSaves(null);
                }
                
                // Dispose timer
                _batchTimer?.Dispose();
                
                // Log final performance stats
                var stats = GetBatchingStats();
                Log.Info($"GoogleDriveAuthenticationService: Final preference stats - Total: {stats.TotalSaves}, Batched: {stats.BatchedSaves}, Efficiency: {stats.BatchingEfficiency:F1}%");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error during preference manager shutdown");
            }
        }
        
        /// <summary>
        /// Represents a pending preference save operation.
        /// </summary>
        private class PendingSave
        {
            /// <summary>
            /// The preferences object that needs to be saved
            /// </summary>
            public ReactionFileExplorerPrefs Preferences { get; set; }
            
            /// <summary>
            /// When the save was originally requested
            /// </summary>
            public DateTime RequestedAt { get; set; }
            
            /// <summary>
            /// Whether this save includes account updates that should be applied immediately
            /// </summary>
            public bool HasAccountUpdate { get; set; }
            
            /// <summary>
            /// The account update state to apply
            /// </summary>
            public bool HasGoogleDriveAccount { get; set; }
            
            /// <summary>
            /// The account name to apply
            /// </summary>
            public string GoogleDriveAccountName { get; set; }
            
            /// <summary>
            /// Whether this pending save has exceeded the maximum delay
            /// </summary>
            public bool IsExpired => (DateTime.Now - RequestedAt) > GoogleDriveConfig.PreferenceSaveMaxDelay;
            
            /// <summary>
            /// Returns a string representation of the pending save
            /// </summary>
            public override string ToString()
            {
                return $"HasAccount={HasGoogleDriveAccount}, Account='{GoogleDriveAccountName}', RequestedAt={RequestedAt:HH:mm:ss}";
            }
        }
        
        #endregion
    }
}
