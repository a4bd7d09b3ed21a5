using System;
using System.Windows;
using System.Windows.Media;

namespace ThymeApp
{
    /// <summary>
    /// Event-driven UI controller for Google Drive authentication state management
    /// Subscribes to authentication service events and updates UI elements reactively
    /// Provides unified UI management for both file explorer and services subtab
    /// </summary>
    public class GoogleDriveUIController : IDisposable
    {
        private readonly ReactionFileExplorerCP _controlPanel;
        private readonly ReactionFileExplorerPrefs _preferences;
        private bool _disposed = false;

        /// <summary>
        /// Initializes a new event-driven UI controller for Google Drive
        /// </summary>
        /// <param name="controlPanel">The control panel instance</param>
        /// <exception cref="ArgumentNullException">Thrown when controlPanel is null</exception>
        public GoogleDriveUIController(ReactionFileExplorerCP controlPanel)
        {
            // The constructor subscribes to static events, so every instance must be disposed, or
            // the static service keeps it and its panel alive.
            _controlPanel = controlPanel ?? throw new ArgumentNullException(nameof(controlPanel));

            // Get preferences from the reaction - try to get from control panel's reaction property
            var reaction = GetReactionFromControlPanel(controlPanel);
            _preferences = reaction?.Prefs as ReactionFileExplorerPrefs;
            if (_preferences == null)
            {
                throw new InvalidOperationException("Control panel does not have valid ReactionFileExplorerPrefs");
            }

            // Subscribe to authentication events
            SubscribeToEvents();

            Log.Info("[GoogleDrive] UI Controller initialized with event-driven architecture");
        }

        /// <summary>
        /// Gets the reaction from control panel - uses reflection since the reaction field is private
        /// </summary>
        /// <param name="controlPanel">Control panel instance</param>
        /// <returns>Reaction instance or null if not available</returns>
        private ReactionFileExplorer GetReactionFromControlPanel(ReactionFileExplorerCP controlPanel)
        {
            // Use reflection to get the private reaction field
            var reactionField = typeof(ReactionFileExplorerCP).GetField("reaction",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            if (reactionField != null)
            {
                return reactionField.GetValue(controlPanel) as ReactionFileExplorer;
            }

            return null;
        }

        #region IDisposable Implementation

        /// <summary>
        /// Handlers already queued on the dispatcher still run after Dispose; only the _disposed
        /// checks at event entry stop new work.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                UnsubscribeFromEvents();
                _disposed = true;
                Log.Info("[GoogleDrive] UI Controller disposed");
            }
        }

        #endregion

        #region Event Subscription Management

        /// <summary>
        /// Subscribes to Google Drive authentication events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Subscribe to all authentication service events
            GoogleDriveAuthenticationService.StateChanged += OnAuthenticationStateChanged;
            GoogleDriveAuthenticationService.AuthenticationSucceeded += OnAuthenticationSucceeded;
            GoogleDriveAuthenticationService.AuthenticationFailed += OnAuthenticationFailed;
            GoogleDriveAuthenticationService.AuthenticationRevoked += OnAuthenticationRevoked;
            GoogleDriveAuthenticationService.RestorationStarted += OnRestorationStarted;
            GoogleDriveAuthenticationService.RestorationCompleted += OnRestorationCompleted;

            Log.Info("[GoogleDrive] UI Controller subscribed to authentication events");
        }

        /// <summary>
        /// Unsubscribes from Google Drive authentication events
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            GoogleDriveAuthenticationService.StateChanged -= OnAuthenticationStateChanged;
            GoogleDriveAuthenticationService.AuthenticationSucceeded -= OnAuthenticationSucceeded;
            GoogleDriveAuthenticationService.AuthenticationFailed -= OnAuthenticationFailed;
            GoogleDriveAuthenticationService.AuthenticationRevoked -= OnAuthenticationRevoked;
            GoogleDriveAuthenticationService.RestorationStarted -= OnRestorationStarted;
            GoogleDriveAuthenticationService.RestorationCompleted -= OnRestorationCompleted;

            Log.Info("[GoogleDrive] UI Controller unsubscribed from authentication events");
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles authentication state changes
        /// </summary>
        /// <param name="newState">New authentication state</param>
        private void OnAuthenticationStateChanged(GoogleDriveAuthenticationState newState)
        {
            // The services raise events on arbitrary threads, so every UI change is marshalled to
            // the panel's dispatcher with BeginInvoke and does not block the caller.
            if (_disposed) return;

            Log.Info($"[GoogleDrive] UI Controller handling state change: {newState}");

            // Update UI on UI thread using correct WPF dispatcher methods
            _controlPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // First synchronize preferences with the new state
                    GoogleDrivePreferenceManager.SynchronizeWithAuthenticationState(_preferences, save: true);

                    // Then update UI based on the new state
                    RefreshAllUI();

                    Log.Info($"[GoogleDrive] UI updated in response to state change");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "[GoogleDrive] Error updating UI in response to state change");
                }
            }));
        }

        /// <summary>
        /// Handles successful authentication
        /// </summary>
        /// <param name="userDisplayName">Display name of authenticated user</param>
        private void OnAuthenticationSucceeded(string userDisplayName)
        {
            if (_disposed) return;

            Log.Info($"[GoogleDrive] UI Controller handling authentication success: {userDisplayName}");

            // Update UI on UI thread
            _controlPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // Update preferences first
                    GoogleDrivePreferenceManager.HandleAuthenticationSuccess(_preferences, userDisplayName);
                    // The start-up restore reads the accounts list, so it follows the signed-in accounts.
                    GoogleDriveAuthenticationService.SynchronizeAccountsList(_preferences);
                    GoogleDrivePreferenceManager.SavePreferencesImmediate(_preferences);

                    // Then update UI to reflect authenticated state
                    HandleAuthenticationSuccessUI(userDisplayName);

                    Log.Info($"[GoogleDrive] UI updated for authentication success: {userDisplayName}");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "[GoogleDrive] Error handling authentication success in UI");
                }
            }));
        }

        /// <summary>
        /// Handles authentication failures
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        private void OnAuthenticationFailed(string errorMessage)
        {
            if (_disposed) return;

            Log.Info($"[GoogleDrive] UI Controller handling authentication failure: {errorMessage}");

            // Update UI on UI thread
            _controlPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // Update preferences for failure
                    GoogleDrivePreferenceManager.HandleAuthenticationFailure(_preferences, errorMessage);

                    // Update UI to show failure state
                    HandleAuthenticationFailureUI(errorMessage);

                    Log.Info($"[GoogleDrive] UI updated for authentication failure: {errorMessage}");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "[GoogleDrive] Error handling authentication failure in UI");
                }
            }));
        }

        /// <summary>
        /// Handles authentication revocation
        /// </summary>
        private void OnAuthenticationRevoked()
        {
            if (_disposed) return;

            Log.Info("[GoogleDrive] UI Controller handling authentication revocation");

            // Update UI on UI thread
            _controlPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // Clear preferences
                    GoogleDrivePreferenceManager.ClearAccountPreferences(_preferences, save: true);
                    GoogleDriveAuthenticationService.SynchronizeAccountsList(_preferences);
                    GoogleDrivePreferenceManager.SavePreferencesImmediate(_preferences);

                    // Update UI to show disconnected state
                    HandleDisconnectSuccessUI();

                    Log.Info("[GoogleDrive] UI updated for authentication revocation");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "[GoogleDrive] Error handling authentication revocation in UI");
                }
            }));
        }

        /// <summary>
        /// Handles restoration start
        /// </summary>
        /// <param name="accountName">Account being restored</param>
        private void OnRestorationStarted(string accountName)
        {
            if (_disposed) return;

            // Restoration start changes no UI; it is only logged.
            Log.Info($"[GoogleDrive] UI Controller handling restoration start: {accountName}");
        }

        /// <summary>
        /// Handles restoration completion
        /// </summary>
        /// <param name="success">Whether restoration was successful</param>
        /// <param name="message">Result message</param>
        private void OnRestorationCompleted(bool success, string message)
        {
            if (_disposed) return;

            Log.Info($"[GoogleDrive] UI Controller handling restoration completion: Success={success}, Message='{message}'");

            // Update UI on UI thread
            _controlPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // Only a failed restoration touches preferences and shows no message; a
                    // successful one relies on the other events to update the UI.
                    if (!success)
                    {
                        GoogleDrivePreferenceManager.HandleRestorationFailure(_preferences, message);
                    }

                    Log.Info($"[GoogleDrive] Restoration completion handled: {success}");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "[GoogleDrive] Error handling restoration completion in UI");
                }
            }));
        }

        #endregion

        #region Public UI Methods

        /// <summary>
        /// Initializes UI based on current service state (called once during control panel construction)
        /// </summary>
        public void InitializeUI()
        {
            // Runs synchronously on the calling thread with no dispatcher hop, so it must be
            // called on the UI thread.
            if (_disposed) return;

            Log.Info("[GoogleDrive] UI Controller initializing UI");

            try
            {
                // Refresh service state first
                GoogleDriveAuthenticationService.RefreshState(_preferences);

                // Update UI for both the original services subtab and file explorer
                RefreshAllUI();

                Log.Info("[GoogleDrive] UI initialization completed");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error during UI initialization");
            }
        }

        /// <summary>
        /// Refreshes UI to reflect current authentication state (manual refresh)
        /// </summary>
        public void RefreshUI()
        {
            if (_disposed) return;

            Log.Info("[GoogleDrive] UI Controller performing manual UI refresh");

            try
            {
                // Refresh service state
                GoogleDriveAuthenticationService.RefreshState(_preferences);

                // Update UI
                RefreshAllUI();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error during manual UI refresh");
            }
        }

        #endregion

        #region UI Update Implementation

        /// <summary>
        /// Refreshes all Google Drive UI elements (both original services subtab and file explorer)
        /// </summary>
        private void RefreshAllUI()
        {
            if (_controlPanel == null)
            {
                Log.Warning("[GoogleDrive] Cannot refresh UI - control panel is null");
                return;
            }

            Log.Info("[GoogleDrive] Refreshing all Google Drive UI elements");

            // Update connection status and button visibility
            UpdateConnectionStatus();

            // Update account display
            UpdateAccountDisplay();
        }

        /// <summary>
        /// Updates connection status and button visibility based on current state
        /// </summary>
        private void UpdateConnectionStatus()
        {
            if (_controlPanel == null) return;

            var state = GoogleDriveAuthenticationService.CurrentState;
            Log.Info($"[GoogleDrive] Updating connection status - State: {state}");

            // Connected follows the signed-in accounts alone; the stored-account fields of the
            // state are reset by every argument-less RefreshState.
            if (state.IsAuthenticated)
            {
                SetConnectedState();
            }
            else
            {
                SetDisconnectedState();
            }
        }

        /// <summary>
        /// Updates account display based on current state
        /// </summary>
        private void UpdateAccountDisplay()
        {
            if (_controlPanel == null) return;

            var state = GoogleDriveAuthenticationService.CurrentState;
            Log.Info($"[GoogleDrive] Updating account display - Authenticated: {state.IsAuthenticated}, Account: '{state.AuthenticatedAccount}'");

            // The account panel needs a sign-in and a name.
            if (state.IsAuthenticated && !string.IsNullOrEmpty(state.AuthenticatedAccount))
            {
                ShowAccountPanel(state.AuthenticatedAccount);
            }
            else
            {
                HideAccountPanel();
            }
        }

        /// <summary>
        /// Sets UI to connected state
        /// </summary>
        private void SetConnectedState()
        {
            try
            {
                // Update original services subtab
                _controlPanel.GoogleDriveStatusText.Text = "Connected";
                _controlPanel.GoogleDriveStatusText.Foreground = new SolidColorBrush(
                    Color.FromRgb(148, 242, 127));
                // The button is hidden here, but its Content is reset only in the disconnected
                // state.
                _controlPanel.GoogleDriveConnectButton.Visibility = Visibility.Collapsed;

                Log.Info("[GoogleDrive] UI set to connected state - button hidden");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error setting connected UI state");
            }
        }

        /// <summary>
        /// Sets UI to disconnected state
        /// </summary>
        private void SetDisconnectedState()
        {
            try
            {
                // Update original services subtab
                _controlPanel.GoogleDriveStatusText.Text = "Not connected";
                _controlPanel.GoogleDriveStatusText.Foreground = new SolidColorBrush(
                    Color.FromRgb(140, 146, 164));
                _controlPanel.GoogleDriveConnectButton.Content = "Sign in with Google Drive";
                _controlPanel.GoogleDriveConnectButton.Visibility = Visibility.Visible;

                Log.Info("[GoogleDrive] UI set to disconnected state - button visible");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error setting disconnected UI state");
            }
        }

        /// <summary>
        /// Shows account panel with account name
        /// </summary>
        /// <param name="accountName">Account name to display</param>
        private void ShowAccountPanel(string accountName)
        {
            try
            {
                // Update original services subtab
                _controlPanel.GoogleDriveAccountName.Text = accountName;
                _controlPanel.GoogleDriveAccountPanel.Visibility = Visibility.Visible;

                Log.Info($"[GoogleDrive] Account panel shown for: {accountName}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error showing account panel");
            }
        }

        /// <summary>
        /// Hides account panel
        /// </summary>
        private void HideAccountPanel()
        {
            try
            {
                // Update original services subtab
                _controlPanel.GoogleDriveAccountPanel.Visibility = Visibility.Collapsed;

                Log.Info("[GoogleDrive] Account panel hidden");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error hiding account panel");
            }
        }

        #endregion

        #region Event-Specific UI Updates

        /// <summary>
        /// Handles authentication success UI updates
        /// </summary>
        /// <param name="userDisplayName">User display name</param>
        private void HandleAuthenticationSuccessUI(string userDisplayName)
        {
            try
            {
                // Update all UI elements
                RefreshAllUI();

                // Show success message
                UI.MessageDialog.Show(
                    $"Successfully connected to Google Drive as {userDisplayName}",
                    "Google Drive",
                    UI.MessageDialogButtons.OK,
                    UI.MessageDialogImage.Information);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error showing success message");
            }
        }

        /// <summary>
        /// Handles authentication failure UI updates
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        private void HandleAuthenticationFailureUI(string errorMessage)
        {
            try
            {
                // Update button states
                RefreshAllUI();

                // Show user-friendly error message
                UI.MessageDialog.Show(
                    $"Failed to connect to Google Drive: {errorMessage}",
                    "Google Drive",
                    UI.MessageDialogButtons.OK,
                    UI.MessageDialogImage.Error);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error showing failure message");
            }
        }

        /// <summary>
        /// Handles disconnect success UI updates
        /// </summary>
        private void HandleDisconnectSuccessUI()
        {
            try
            {
                // Update all UI elements
                RefreshAllUI();

                // Show disconnect confirmation
                UI.MessageDialog.Show(
                    "Successfully disconnected from Google Drive",
                    "Google Drive",
                    UI.MessageDialogButtons.OK,
                    UI.MessageDialogImage.Information);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error showing disconnect success message");
            }
        }

        #endregion
    }
}
