using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace ThymeApp {
	/// <summary>
	/// Manages Google Drive preference persistence with proper synchronization and batching
	/// Handles the connection between authentication state and application preferences
	/// Prevents excessive concurrent writes by batching operations
	/// </summary>
	public static class GoogleDrivePreferenceManager {
		#region Private Fields
		
		private static readonly ConcurrentDictionary<string, PendingSave> _pendingSaves = 
			new ConcurrentDictionary<string, PendingSave>();
		
		private static readonly Timer _batchTimer;
		private static readonly object _timerLock = new object();
		private static volatile bool _timerActive = false;
		
		// Statistics
		private static int _totalSaves = 0;
		private static int _batchedSaves = 0;
		
		#endregion
		
		#region Static Constructor
		
		/// <summary>
		/// Static constructor to initialize batching infrastructure
		/// </summary>
		static GoogleDrivePreferenceManager() {
			// Created with infinite due time and period, so nothing runs until StartBatchTimer
			// sets a delay.
			_batchTimer = new Timer(ProcessBatchedSaves, null, Timeout.Infinite, Timeout.Infinite);
			GoogleDriveConfig.LogDebug("PreferenceManager: Initialized with batching enabled");
		}
		
		#endregion

		#region Public Methods
		
		/// <summary>
		/// Update account preferences with proper synchronization
		/// This is the main method that should be used instead of direct preference modification
		/// </summary>
		/// <param name="preferences">Application preferences to update</param>
		/// <param name="hasAccount">Whether Google Drive account is connected</param>
		/// <param name="accountName">Connected account name (null/empty if no account)</param>
		/// <param name="save">Whether to schedule a save of the preferences</param>
		public static void UpdateAccountPreferences(ReactionFileExplorerPrefs preferences, 
		                                           bool hasAccount, string accountName, bool save = true) {
			if (preferences == null) {
				Log.Warning("[GoogleDrive] Cannot update preferences - preferences object is null");
				return;
			}
			
			GoogleDriveConfig.LogDebug($"Updating preferences: HasAccount={hasAccount}, AccountName='{accountName}'");
			
			// Update preferences object
			preferences.HasGoogleDriveAccount = hasAccount;
			// A null account name is stored as an empty string, so the preferences, the
			// authentication service and any pending save all hold the same value.
			preferences.GoogleDriveAccountName = accountName ?? "";
			
			// Update authentication service with the new account info
			GoogleDriveAuthenticationService.UpdateStoredAccountInfo(hasAccount, accountName ?? "");
			
			// Save if requested
			if (save) {
				// The preferences object is already updated above; the pending save only defers
				// the disk write and reapplies the same values when it runs.
				ScheduleAccountPreferenceSave(preferences, hasAccount, accountName ?? "");
			}
		}
		
		/// <summary>
		/// Clear account preferences (for logout scenarios)
		/// </summary>
		/// <param name="preferences">Application preferences to update</param>
		/// <param name="save">Whether to schedule a save of the preferences</param>
		public static void ClearAccountPreferences(ReactionFileExplorerPrefs preferences, bool save = true) {
			// Clearing is an update with no account and an empty name, so it follows the same save
			// scheduling rules as sign-in.
			UpdateAccountPreferences(preferences, false, "", save);
		}
		
		/// <summary>
		/// Save preferences immediately without batching (for critical operations like logout)
		/// </summary>
		/// <param name="preferences">Application preferences to save</param>
		public static void SavePreferencesImmediate(ReactionFileExplorerPrefs preferences) {
			if (preferences == null) {
				Log.Warning("[GoogleDrive] Cannot save preferences - preferences object is null");
				return;
			}
			
			Stopwatch timer = Stopwatch.StartNew();
			try {
				GoogleDriveConfig.LogDebug($"Saving preferences immediately: HasAccount={preferences.HasGoogleDriveAccount}, AccountName='{preferences.GoogleDriveAccountName}'");
				// Bypasses the pending-save queue, so an entry still queued for this object will
				// write again when the timer fires.
				Thyme.Saves.SavePref(preferences);
				GoogleDriveConfig.LogDebug("Preferences saved successfully");
				GoogleDriveConfig.LogPerformance("Immediate preference save", timer.Elapsed);
			}
			catch (Exception ex) {
				// Failures are logged and swallowed, so callers cannot tell from this call whether
				// the write reached disk.
				Log.Exception(ex, "[GoogleDrive] Failed to save preferences immediately");
			}
			finally {
				timer.Stop();
			}
		}
		
		/// <summary>
		/// Save preferences to disk with proper error handling and logging
		/// </summary>
		/// <param name="preferences">Application preferences to save</param>
		public static void SavePreferences(ReactionFileExplorerPrefs preferences) {
			// Always writes immediately; no batching happens here despite the general name.
			SavePreferencesImmediate(preferences);
		}
		
		/// <summary>
		/// Synchronize preferences with actual authentication state
		/// </summary>
		/// <param name="preferences">Application preferences to synchronize</param>
		/// <param name="save">Whether to schedule a save of the preferences</param>
		public static void SynchronizeWithAuthenticationState(ReactionFileExplorerPrefs preferences, bool save = true) {
			if (preferences == null) {
				Log.Warning("[GoogleDrive] Cannot synchronize preferences - preferences object is null");
				return;
			}
			
			GoogleDriveAuthenticationState currentState = GoogleDriveAuthenticationService.CurrentState;
			
			Log.Info($"[GoogleDrive] Synchronizing preferences with authentication state: {currentState}");
			
			// The authentication state wins in every mismatch: an authenticated API fills in the
			// preferences, and a missing authentication clears them.
			if (currentState.IsAuthenticated && !preferences.HasGoogleDriveAccount) {
				Log.Info("[GoogleDrive] API is authenticated but preferences don't reflect it - updating preferences");
				UpdateAccountPreferences(preferences, true, currentState.AuthenticatedAccount, save);
			}
			else if (preferences.HasGoogleDriveAccount && !currentState.IsAuthenticated) {
				Log.Info("[GoogleDrive] Preferences indicate authentication but API doesn't - clearing preferences");
				ClearAccountPreferences(preferences, save);
			}
			else if (currentState.IsAuthenticated && preferences.HasGoogleDriveAccount && 
			         preferences.GoogleDriveAccountName != currentState.AuthenticatedAccount) {
				Log.Info("[GoogleDrive] Account names don't match - updating preferences with API account name");
				UpdateAccountPreferences(preferences, true, currentState.AuthenticatedAccount, save);
			}
			else {
				Log.Info("[GoogleDrive] Preferences are already synchronized with authentication state");
			}
		}
		
		/// <summary>
		/// Check if we should attempt authentication restoration based on preferences
		/// </summary>
		/// <param name="reaction">ReactionFileExplorer instance</param>
		/// <returns>Tuple indicating whether restoration should be attempted and the account name</returns>
		public static (bool shouldRestore, string accountName) GetAccountPreferences(ReactionFileExplorer reaction) {
			// A null reaction, null Prefs or Prefs of another type all give (false, "").
			if (reaction?.Prefs is ReactionFileExplorerPrefs preferences) {
				// Restoration needs both the flag and a non-empty name; a flag set with an empty
				// name returns false.
				bool shouldRestore = preferences.HasGoogleDriveAccount && !string.IsNullOrEmpty(preferences.GoogleDriveAccountName);
				return (shouldRestore, preferences.GoogleDriveAccountName ?? "");
			}
			
			return (false, "");
		}
		
		/// <summary>
		/// Handle successful authentication by updating preferences
		/// </summary>
		/// <param name="preferences">Application preferences</param>
		/// <param name="userDisplayName">Authenticated user's display name</param>
		public static void HandleAuthenticationSuccess(ReactionFileExplorerPrefs preferences, string userDisplayName) {
			Log.Info($"[GoogleDrive] Handling authentication success for: {userDisplayName}");
			UpdateAccountPreferences(preferences, true, userDisplayName);
		}
		
		/// <summary>
		/// Handle authentication failure by clearing preferences
		/// </summary>
		/// <param name="preferences">Application preferences</param>
		/// <param name="errorMessage">Authentication error message</param>
		public static void HandleAuthenticationFailure(ReactionFileExplorerPrefs preferences, string errorMessage) {
			Log.Info($"[GoogleDrive] Handling authentication failure: {errorMessage}");
			ClearAccountPreferences(preferences);
		}
		
		/// <summary>
		/// Handle a failed authentication restoration by clearing preferences
		/// </summary>
		/// <param name="preferences">Application preferences</param>
		/// <param name="accountName">Account whose restoration failed</param>
		public static void HandleRestorationFailure(ReactionFileExplorerPrefs preferences, string accountName) {
			Log.Warning($"[GoogleDrive] Authentication restoration failed for: {accountName} - clearing preferences");
			ClearAccountPreferences(preferences);
		}
		
		/// <summary>
		/// Validate that preferences are consistent with authentication state
		/// </summary>
		/// <param name="preferences">Application preferences</param>
		/// <returns>True if consistent, false if mismatched</returns>
		public static bool ValidatePreferenceConsistency(ReactionFileExplorerPrefs preferences) {
			if (preferences == null) {
				return false;
			}
			
			GoogleDriveAuthenticationState currentState = GoogleDriveAuthenticationService.CurrentState;
			// An account flag with an empty name counts as no account here, matching the rule used
			// by GetAccountPreferences.
			bool prefsHaveAccount = preferences.HasGoogleDriveAccount && !string.IsNullOrEmpty(preferences.GoogleDriveAccountName);
			
			bool isConsistent = (currentState.IsAuthenticated == prefsHaveAccount);
			
			// Names are compared only when both sides agree an account exists; when neither has
			// one, the result stays true.
			if (isConsistent && prefsHaveAccount) {
				// Also check account names match
				isConsistent = preferences.GoogleDriveAccountName == currentState.AuthenticatedAccount;
			}
			
			if (!isConsistent) {
				Log.Warning($"[GoogleDrive] Preference inconsistency detected - API: {currentState.IsAuthenticated} ({currentState.AuthenticatedAccount}), " +
				           $"Prefs: {prefsHaveAccount} ({preferences.GoogleDriveAccountName})");
			}
			
			return isConsistent;
		}

		
		#endregion
		
		#region Private Methods - Batching
		
		/// <summary>
		/// Schedule an account preference save with batching to prevent excessive concurrent writes
		/// </summary>
		/// <param name="preferences">Application preferences to update</param>
		/// <param name="hasAccount">Whether Google Drive account is connected</param>
		/// <param name="accountName">Connected account name</param>
		private static void ScheduleAccountPreferenceSave(ReactionFileExplorerPrefs preferences, 
		                                                  bool hasAccount, string accountName) {
			if (preferences == null) {
				Log.Warning("[GoogleDrive] Cannot schedule preference save - preferences object is null");
				return;
			}
			
			Stopwatch timer = Stopwatch.StartNew();
			try {
				string preferencesKey = GetPreferenceKey(preferences);
				
				// Create or update pending save
				PendingSave pendingSave = new PendingSave {
					Preferences = preferences,
					RequestedAt = DateTime.Now,
					HasAccountUpdate = true,
					HasGoogleDriveAccount = hasAccount,
					GoogleDriveAccountName = accountName ?? ""
				};
				
				// Repeated requests for the same preferences object collapse into one entry, so
				// only the latest hasAccount and account name are written when the timer fires;
				// three quick calls produce one save, not three.
				_pendingSaves.AddOrUpdate(preferencesKey, pendingSave, (key, existing) => {
					// Replace existing pending save with a new entry holding the latest values
					return pendingSave;
				});
				
				GoogleDriveConfig.LogDebug($"ScheduleAccountPreferenceSave: Scheduled save for HasAccount={hasAccount}, AccountName='{accountName}'");
				
				// Start batch timer if not already running
				StartBatchTimer();
				
				// Counted only when scheduling succeeds; the fallback path does not add to
				// _totalSaves.
				Interlocked.Increment(ref _totalSaves);
			}
			catch (Exception ex) {
				Log.Exception(ex, "[GoogleDrive] Error scheduling batched preference save");
				// Fallback to immediate save if batching fails
				try {
					// If batching throws, the values are applied and written straight away, so the
					// requested account state is not lost; a failure there is only logged.
					UpdateAccountPreferencesImmediate(preferences, hasAccount, accountName);
				}
				catch (Exception fallbackEx) {
					Log.Exception(fallbackEx, "[GoogleDrive] Fallback immediate save also failed");
				}
			}
			finally {
				GoogleDriveConfig.LogPerformance("Schedule preference save", timer.Elapsed);
			}
		}
		
		/// <summary>
		/// Flush all pending preference saves immediately (used during shutdown)
		/// </summary>
		public static void FlushPendingSaves() {
			Stopwatch timer = Stopwatch.StartNew();
			try {
				GoogleDriveConfig.LogDebug("FlushPendingSaves: Processing all pending saves immediately");
				
				// Stop the batch timer
				StopBatchTimer();
				
				// Process all pending saves immediately
				ProcessBatchedSaves(null);
				
				GoogleDriveConfig.LogPerformance("Flush pending saves", timer.Elapsed);
			}
			catch (Exception ex) {
				Log.Exception(ex, "[GoogleDrive] Error flushing pending saves");
			}
		}
		
		/// <summary>
		/// Get batching statistics for monitoring and debugging
		/// </summary>
		/// <returns>Tuple with (TotalSaves, BatchedSaves, PendingSaves, EfficiencyPercent)</returns>
		public static (int totalSaves, int batchedSaves, int pendingSaves, double efficiencyPercent) GetBatchingStats() {
			// These plain reads of the counters may be slightly behind concurrent increments; the
			// figures are for logging only.
			int total = _totalSaves;
			int batched = _batchedSaves;
			int pending = _pendingSaves.Count;
			// With no scheduled saves the efficiency is 0 rather than a division by zero; for
			// example 4 batched out of 10 requested gives 40.0.
			double efficiency = total > 0 ? (double)batched / total * 100 : 0.0;
			
			return (total, batched, pending, efficiency);
		}
		
		#endregion
		
		#region Private Methods - Internal Operations
		
		/// <summary>
		/// Internal method that performs immediate preference update (used by batching processor)
		/// </summary>
		private static void UpdateAccountPreferencesImmediate(ReactionFileExplorerPrefs preferences, 
		                                                     bool hasAccount, string accountName) {
			// Update preferences object
			preferences.HasGoogleDriveAccount = hasAccount;
			preferences.GoogleDriveAccountName = accountName ?? "";
			
			// Update authentication service with the new account info
			GoogleDriveAuthenticationService.UpdateStoredAccountInfo(hasAccount, accountName ?? "");
			
			// Save preferences immediately (internal call)
			SavePreferencesImmediate(preferences);
		}
		
		/// <summary>
		/// Generate key for preference object
		/// </summary>
		private static string GetPreferenceKey(ReactionFileExplorerPrefs preferences) {
			// The key is the object's hash code as text, so each distinct preferences object gets
			// its own pending entry, and later calls for that same object replace the earlier
			// values.
			return preferences.GetHashCode().ToString();
		}
		
		/// <summary>
		/// Start batch timer
		/// </summary>
		private static void StartBatchTimer() {
			lock (_timerLock) {
				// The lock keeps the _timerActive check and the timer change together, so
				// concurrent schedulers neither restart the delay nor leave the flag out of step
				// with the timer.
				if (!_timerActive) {
					// The due time is PreferenceSaveBatchDelay and the period is infinite, so the
					// callback fires once per start; StartBatchTimer must be called again for the
					// next batch.
					_batchTimer.Change(GoogleDriveConfig.PreferenceSaveBatchDelay, Timeout.InfiniteTimeSpan);
					_timerActive = true;
					GoogleDriveConfig.LogDebug($"StartBatchTimer: Timer started with {GoogleDriveConfig.PreferenceSaveBatchDelay.TotalMilliseconds}ms delay");
				}
			}
		}
		
		/// <summary>
		/// Stop batch timer
		/// </summary>
		private static void StopBatchTimer() {
			lock (_timerLock) {
				if (_timerActive) {
					_batchTimer.Change(Timeout.Infinite, Timeout.Infinite);
					_timerActive = false;
					GoogleDriveConfig.LogDebug("StopBatchTimer: Timer stopped");
				}
			}
		}
		
		/// <summary>
		/// Process all pending preference saves (called by timer)
		/// </summary>
		private static void ProcessBatchedSaves(object state) {
			Stopwatch timer = Stopwatch.StartNew();
			int processedCount = 0;
			
			try {
				// Stop timer to prevent concurrent processing
				StopBatchTimer();
				
				if (_pendingSaves.IsEmpty) {
					GoogleDriveConfig.LogDebug("ProcessBatchedSaves: No pending saves to process");
					return;
				}
				
				GoogleDriveConfig.LogDebug($"ProcessBatchedSaves: Processing {_pendingSaves.Count} pending saves");
				
				// Process all pending saves
				var savesToProcess = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, PendingSave>>();
				// ConcurrentDictionary enumeration does not throw if entries are added or changed
				// meanwhile; the values read here are whatever the entry holds at that moment.
				foreach (var kvp in _pendingSaves) {
					try {
						PendingSave pendingSave = kvp.Value;
						
						// Apply the account update
						if (pendingSave.HasAccountUpdate) {
							GoogleDriveConfig.LogDebug($"ProcessBatchedSaves: Applying account update - HasAccount={pendingSave.HasGoogleDriveAccount}, AccountName='{pendingSave.GoogleDriveAccountName}'");
							UpdateAccountPreferencesImmediate(pendingSave.Preferences, 
							                                 pendingSave.HasGoogleDriveAccount, 
							                                 pendingSave.GoogleDriveAccountName);
						}
						
						savesToProcess.Add(kvp);
						processedCount++;
						
						GoogleDriveConfig.LogDebug($"ProcessBatchedSaves: Processed save for {kvp.Key}");
					}
					catch (Exception ex) {
						Log.Exception(ex, $"[GoogleDrive] Error processing batched save for {kvp.Key}");
						// Remove problematic save to prevent repeated failures
						savesToProcess.Add(kvp);
					}
				}
				
				// Clear all processed saves
				foreach (var processed in savesToProcess) {
					// Removes the entry only if it was not replaced by a newer request meanwhile
					((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, PendingSave>>)_pendingSaves).Remove(processed);
				}
				
				// _batchedSaves counts entries actually written, while _totalSaves counts every
				// scheduling request; their ratio is the efficiency figure in GetBatchingStats.
				Interlocked.Add(ref _batchedSaves, processedCount);
				
				GoogleDriveConfig.LogDebug($"ProcessBatchedSaves: Completed processing {processedCount} saves");
			}
			catch (Exception ex) {
				Log.Exception(ex, "[GoogleDrive] Error in ProcessBatchedSaves");
			}
			finally {
				timer.Stop();
				GoogleDriveConfig.LogPerformance($"Process {processedCount} batched saves", timer.Elapsed);
			}
		}
		
		/// <summary>
		/// Clean shutdown of preference manager
		/// </summary>
		public static void Shutdown() {
			try {
				GoogleDriveConfig.LogDebug("PreferenceManager: Shutting down");
				
				// Flush any pending saves
				FlushPendingSaves();
				
				// Dispose timer
				_batchTimer?.Dispose();
				
				var (total, batched, pending, efficiency) = GetBatchingStats();
				GoogleDriveConfig.LogDebug($"PreferenceManager: Final stats - Total: {total}, Batched: {batched}, Efficiency: {efficiency:F1}%");
			}
			catch (Exception ex) {
				Log.Exception(ex, "[GoogleDrive] Error during PreferenceManager shutdown");
			}
		}
		
		#endregion
		
		#region Inner Classes
		
		/// <summary>
		/// Represents a pending preference save operation for batching
		/// </summary>
		private class PendingSave {
			public ReactionFileExplorerPrefs Preferences { get; set; }
			public DateTime RequestedAt { get; set; }
			public bool HasAccountUpdate { get; set; }
			public bool HasGoogleDriveAccount { get; set; }
			public string GoogleDriveAccountName { get; set; }
			
			/// <summary>
			/// Check if this save has exceeded maximum delay
			/// </summary>
			public bool IsExpired => DateTime.Now - RequestedAt > GoogleDriveConfig.PreferenceSaveMaxDelay;
			
			/// <summary>
			/// String representation for logging
			/// </summary>
			public override string ToString() {
				// Only the update flag and request time are shown; the account name is left out of
				// this text.
				return $"Account={HasAccountUpdate}, RequestedAt={RequestedAt:HH:mm:ss.fff}";
			}
		}
		
		#endregion
	}
}
