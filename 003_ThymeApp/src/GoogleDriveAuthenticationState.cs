/*
 * Holds Google Drive sign-in state as plain settable properties. Clone copies every field into a
 * new instance so callers can work on a snapshot, and CreateEmpty builds the signed-out default.
 * AuthenticationResult carries the outcome of a sign-in attempt, and its two factories build the
 * success and failure shapes.
 */
using System;

namespace ThymeApp
{
    /// <summary>
    /// Simplified authentication state with single source of truth
    /// </summary>
    public class GoogleDriveAuthenticationState
    {
        public bool IsAuthenticated { get; set; }
        public string AuthenticatedAccount { get; set; } = "";
        public bool IsInitialized { get; set; }
        public bool HasStoredAccount { get; set; }
        public string StoredAccountName { get; set; } = "";
        /// <summary>
        /// Stamped with local time when the instance is constructed.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;
        /// <summary>
        /// MinValue means no refresh has been recorded, so elapsed time measured from it is
        /// effectively unbounded.
        /// </summary>
        public DateTime LastTokenRefresh { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Creates a snapshot of current authentication state for atomic operations
        /// </summary>
        public GoogleDriveAuthenticationState Clone()
        {
            // Copies all seven properties; a property added to the class must also be added here,
            // or clones silently fall back to its default.
            return new GoogleDriveAuthenticationState
            {
                IsAuthenticated = IsAuthenticated,
                IsInitialized = IsInitialized,
                AuthenticatedAccount = AuthenticatedAccount,
                HasStoredAccount = HasStoredAccount,
                StoredAccountName = StoredAccountName,
                LastUpdated = LastUpdated,
                LastTokenRefresh = LastTokenRefresh
            };
        }

        /// <summary>
        /// Creates a clean unauthenticated state
        /// </summary>
        public static GoogleDriveAuthenticationState CreateEmpty()
        {
            // The values match the property initializers, with LastUpdated freshly stamped.
            return new GoogleDriveAuthenticationState
            {
                IsAuthenticated = false,
                IsInitialized = false,
                AuthenticatedAccount = "",
                HasStoredAccount = false,
                StoredAccountName = "",
                LastUpdated = DateTime.Now,
                LastTokenRefresh = DateTime.MinValue
            };
        }
    }

    /// <summary>
    /// Authentication result for error handling
    /// </summary>
    public class AuthenticationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string UserDisplayName { get; set; } = "";
        public Exception? Exception { get; set; }

        /// <summary>
        /// Builds the message from the name, so "user1" gives "Successfully authenticated as
        /// user1".
        /// </summary>
        public static AuthenticationResult Successful(string userDisplayName)
        {
            return new AuthenticationResult
            {
                Success = true,
                UserDisplayName = userDisplayName,
                Message = $"Successfully authenticated as {userDisplayName}"
            };
        }

        /// <summary>
        /// UserDisplayName stays empty, and Exception is null when no exception is passed.
        /// </summary>
        public static AuthenticationResult Failure(string message, Exception? exception = null)
        {
            return new AuthenticationResult
            {
                Success = false,
                Message = message,
                Exception = exception
            };
        }
    }
}
