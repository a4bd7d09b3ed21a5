using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;

namespace ThymeApp
{
    /// <summary>
    /// Manages Google Drive integration for Thyme application, including multi-account support.
    /// Handles path detection and resource resolution across multiple Google accounts.
    /// </summary>
    public static class GoogleDriveResourceIdManager
    {
        /// <summary>
        /// Diagnostic method to log comprehensive Google Drive integration status.
        /// This method provides detailed information about the current state of multi-account authentication,
        /// detected Google Drive paths, and system drive information for troubleshooting purposes.
        /// </summary>
        public static void LogGoogleDriveIntegrationStatus()
        {
            Log.Info("[GoogleDrive] === Google Drive Integration Status ===");
            
            // Log authentication status
            GoogleDriveAuthenticationService.LogMultiAccountStatus();
            
            // Log path detection status
            Log.Info("[GoogleDrive] === Path Detection Status ===");
            var detectedPaths = GoogleDrivePathManager.GetAllGoogleDrivePaths();
            Log.Info($"[GoogleDrive] Total detected Google Drive paths: {detectedPaths.Count}");
            
            if (detectedPaths.Count > 0)
            {
                Log.Info("[GoogleDrive] Detected Google Drive paths:");
                foreach (var path in detectedPaths)
                {
                    Directory.Exists(path);
                }
            }
            else
            {
                Log.Warning("[GoogleDrive] No Google Drive paths detected!");
            }
            
            // Log drive information
            Log.Info("[GoogleDrive] === Drive Information ===");
            // Errors from enumerating the drives are logged instead of ending the status report.
            try
            {
                var drives = DriveInfo.GetDrives();
                Log.Info($"[GoogleDrive] Total system drives: {drives.Length}");
                
                foreach (var drive in drives)
                {
                    // Each drive has its own try block, so one drive that throws while being read
                    // is logged and the rest are still listed.
                    try
                    {
                        // Drives that are not ready are skipped, since their volume label cannot
                        // be read.
                        if (drive.IsReady)
                        {
                            GoogleDrivePathManager.IsGoogleDriveVolumeLabel(drive.VolumeLabel);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[GoogleDrive]   - {drive.Name} [Error: {ex.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[GoogleDrive] Error getting drive information");
            }
            
            Log.Info("[GoogleDrive] === End Google Drive Integration Status ===");
        }

        /// <summary>
        /// Tries to resolve the Google Drive resource ID for a local path.
        /// </summary>
        /// <param name="localPath">The local file path to resolve.</param>
        /// <param name="resourceId">The resolved resource ID, or <c>null</c> if none was found.</param>
        /// <returns><c>true</c> if a resource ID was found; otherwise, <c>false</c>.</returns>
        public static bool TryGetResourceId(string localPath, out string resourceId)
        {
            resourceId = GetResourceIdFromPath(localPath);
            // An empty string counts as not found, the same as null.
            return !string.IsNullOrEmpty(resourceId);
        }

        /// <summary>
        /// Gets the Google Drive resource ID for a local path, using the cache when available
        /// and otherwise querying the Google Drive API.
        /// </summary>
        /// <param name="localPath">The local file path to resolve.</param>
        /// <returns>The resource ID if found; otherwise, <c>null</c>.</returns>
        [Obsolete("Use TryGetResourceId(localPath, out var id) instead.", false)]
        public static string GetResourceIdFromPath(string localPath)
        {
            // A null or empty path returns null without touching the cache or the API.
            if (string.IsNullOrEmpty(localPath))
                return null;

            // Check cache first
            if (GoogleDriveCache.TryGetResourceId(localPath, out var cachedId))
            {
                Log.Info($"Using cached resource ID for {localPath}: {cachedId}");
                return cachedId;
            }

            if (!GoogleDrivePathManager.IsGoogleDrivePath(localPath))
            {
                Log.Info($"Path is not a Google Drive path: {localPath}");
                return null;
            }

            string resourceId = null;
            // With no account at all, this returns before EnsureValidAuthentication is attempted.
            if (!GoogleDriveAuthenticationService.HasAnyAuthenticatedAccounts)
            {
                Log.Warning("[GoogleDrive] Cannot resolve resource ID - no authenticated accounts available or authentication validation failed");
                return null;
            }

            if (GoogleDriveAuthenticationService.EnsureValidAuthentication())
            {
                resourceId = GetResourceIdFromPathViaAPI(localPath);
            }
            else
            {
                Log.Warning("[GoogleDrive] Authentication validation failed - cannot resolve resource ID");
            }

            // Only successful lookups are cached. A null result is retried from scratch on every
            // call.
            if (!string.IsNullOrEmpty(resourceId))
            {
                // The cache is keyed by the exact localPath string, so a differently written path
                // to the same file is resolved and cached separately.
                GoogleDriveCache.SetResourceId(localPath, resourceId);
                Log.Info($"Cached resource ID for {localPath}: {resourceId}");
            }

            return resourceId;
        }

        /// <summary>
        /// Clears the cached resource IDs.
        /// </summary>
        public static void ClearResourceIdCache()
        {
            GoogleDriveCache.ClearResourceIdCache();
        }
        
        /// <summary>
        /// Public method for testing multi-account resource ID resolution.
        /// This method helps diagnose issues with resource ID resolution across multiple Google accounts
        /// by providing detailed logging about the resolution process for a specific path.
        /// </summary>
        /// <param name="testPath">The local file path to test for resource ID resolution.</param>
        public static void TestMultiAccountResourceResolution(string testPath)
        {
            Log.Info($"[TEST] Testing multi-account resource ID resolution for: {testPath}");
            // Account status is logged before the lookup, so a failure can be read against the
            // accounts that were available.
            GoogleDriveAuthenticationService.LogMultiAccountStatus();
            
            // This goes through the cache, so a path already resolved reports success without any
            // API query.
            if (TryGetResourceId(testPath, out var resourceId))
            {
                Log.Info($"[TEST] SUCCESS: Found resource ID for '{testPath}': {resourceId}");
            }
            else
            {
                Log.Warning($"[TEST] FAILED: Could not resolve resource ID for '{testPath}'");
            }
        }

        /// <summary>
        /// Diagnostic method to comprehensively test Google Drive path detection for a specific path.
        /// This method performs step-by-step diagnostics including path existence checks, Google Drive pattern detection,
        /// and resource ID resolution attempts for thorough troubleshooting.
        /// </summary>
        /// <param name="testPath">The local file path to diagnose for Google Drive detection and resource ID resolution.</param>
        public static void DiagnosePathDetection(string testPath)
        {
            Log.Info($"[DIAGNOSTIC] Starting path detection diagnosis for: {testPath}");
            
            // Test if path exists
            var pathExists = System.IO.File.Exists(testPath) || Directory.Exists(testPath);
            Log.Info($"[DIAGNOSTIC] Path exists: {pathExists}");
            
            // Test Google Drive detection
            var isGoogleDrive = GoogleDrivePathManager.IsGoogleDrivePath(testPath);
            Log.Info($"[DIAGNOSTIC] IsGoogleDrivePath result: {isGoogleDrive}");
            
            if (isGoogleDrive)
            {
                // Test relative path calculation
                var relativePath = GoogleDrivePathManager.GetRelativeGoogleDrivePath(testPath);
                Log.Info($"[DIAGNOSTIC] Relative path: '{relativePath}'");
                
                // Test authentication
                var hasAuth = GoogleDriveAuthenticationService.HasAnyAuthenticatedAccounts;
                Log.Info($"[DIAGNOSTIC] Has authenticated accounts: {hasAuth}");
                
                if (hasAuth)
                {
                    // Test resource ID resolution
                    if (TryGetResourceId(testPath, out var resourceId))
                    {
                        Log.Info($"[DIAGNOSTIC] Resource ID resolved: {resourceId}");
                    }
                    else
                    {
                        Log.Warning($"[DIAGNOSTIC] Resource ID resolution failed");
                    }
                }
                else
                {
                    Log.Warning($"[DIAGNOSTIC] Cannot test resource ID resolution - no authenticated accounts");
                }
            }
            else
            {
                Log.Warning($"[DIAGNOSTIC] Path is not detected as Google Drive path");
            }
            
            Log.Info($"[DIAGNOSTIC] Path detection diagnosis completed for: {testPath}");
        }
        
        /// <summary>
        /// Tests Google Drive detection for a shared drive path on the G: drive,
        /// covering pattern detection, full path detection, relative path calculation and resource ID resolution.
        /// </summary>
        public static void TestGDriveDetection()
        {
            Log.Info("[TEST] Testing G: drive detection fix");
            
            // Test with a shared drive folder path
            var testPath = @"G:\Shared Drives\ExampleTeam\ADMIN";
            Log.Info($"[TEST] Testing path: {testPath}");
            
            // Test if path exists
            var pathExists = Directory.Exists(testPath);
            Log.Info($"[TEST] Path exists: {pathExists}");
            
            if (pathExists)
            {
                // Test Google Drive pattern detection
                var isGoogleDrive = GoogleDrivePathManager.IsGoogleDrivePathPattern(testPath);
                Log.Info($"[TEST] Pattern detection result: {isGoogleDrive}");
                
                // Test full detection
                var isFullyDetected = GoogleDrivePathManager.IsGoogleDrivePath(testPath);
                Log.Info($"[TEST] Full path detection result: {isFullyDetected}");
                
                // List all detected paths
                var allPaths = GoogleDrivePathManager.GetAllGoogleDrivePaths();
                Log.Info($"[TEST] All detected Google Drive paths ({allPaths.Count}):");
                foreach (var path in allPaths)
                {
                    Log.Info($"[TEST]   - {path}");
                }
                
                // Test relative path calculation
                var relativePath = GoogleDrivePathManager.GetRelativeGoogleDrivePath(testPath);
                Log.Info($"[TEST] Relative path: '{relativePath}'");
                
                // Test resource ID resolution
                var success = TryGetResourceId(testPath, out var resourceId);
                if (success)
                {
                    Log.Info($"[TEST] Resource ID: {resourceId}");
                }
                else
                {
                    Log.Warning($"[TEST] Failed to get resource ID");
                }
            }
            else
            {
                Log.Warning($"[TEST] Test path does not exist: {testPath}");
            }
            
            Log.Info("[TEST] G: drive detection test completed");
        }

        /// <summary>
        /// Validates whether the specified value is a valid Google Drive resource identifier.
        /// A valid Google Drive resource ID is a non-empty string with a length between 25 and 44 characters,
        /// typically consisting of alphanumeric characters, underscores, and hyphens, or the word "root".
        /// </summary>
        /// <param name="resourceId">The resource identifier to validate.</param>
        /// <returns><c>true</c> if the resource identifier is valid; otherwise, <c>false</c>.</returns>
        public static bool IsValidGoogleDriveResourceId(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
                return false;
            // "root" is accepted in any letter case as the My Drive alias, before the length check
            // would reject it.
            if (string.Equals(resourceId, "root", StringComparison.OrdinalIgnoreCase))
                return true;
            
            // Google Drive resource I Ds are typically 28 characters long
            // They consist of alphanumeric characters, underscores, and hyphens
            if (resourceId.Length < 25 || resourceId.Length > 44)
                return false;

            // Check for valid characters (alphanumeric, underscore, hyphen)
            return Regex.IsMatch(resourceId, @"^[a-zA-Z0-9_-]+$");
        }

        /// <summary>
        /// Enhanced method to get resource ID from local path by querying Google Drive API across all authenticated accounts.
        /// This method is called from GetResourceIdFromPath when cached ID is not available.
        /// Tries each authenticated account until a resource is found, with proper error handling and logging.
        /// </summary>
        /// <param name="localPath">The local file path for which to retrieve the Google Drive resource ID.</param>
        /// <returns>The Google Drive resource ID if found; otherwise, <c>null</c> if the resource cannot be located in any authenticated account.</returns>
        private static string GetResourceIdFromPathViaAPI(string localPath)
        {
            try
            {
                Log.Info($"[GoogleDrive] Getting resource ID via API for: {localPath}");
                
                // Get relative path from Google Drive root
                var relativePath = GoogleDrivePathManager.GetRelativeGoogleDrivePath(localPath);
                Log.Info($"[GoogleDrive] Relative path from Google Drive root: '{relativePath}'");
                
                if (string.IsNullOrEmpty(relativePath))
                {
                    Log.Warning($"[GoogleDrive] Relative path is null/empty for: {localPath} - returning 'root'");
                    // An empty relative path is treated as the My Drive root. "root" is non-empty,
                    // so GetResourceIdFromPath caches it like any other ID.
                    return "root";
                }

                // Handle different Google Drive root types
                if (relativePath.Equals("My Drive", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info($"Path is the 'My Drive' folder (root)");
                    return "root";
                }
                
                // Handle shared drives
                if (relativePath.StartsWith("Shared drives\\", StringComparison.OrdinalIgnoreCase) || relativePath.StartsWith("Shared drives/", StringComparison.OrdinalIgnoreCase))
                {
                    // Extract drive name and inner path: "Shared drives\\{driveName}\\{innerPath}"
                    var remainder = relativePath.Substring("Shared drives".Length).TrimStart('\\', '/');
                    // RemoveEmptyEntries drops doubled or trailing separators, so "Shared
                    // drives\\\\Team\\" still yields the single part "Team".
                    var parts = remainder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    {
                        Log.Warning($"Path references 'Shared drives' but no drive name was provided.");
                        return null;
                    }
                    var driveName = parts[0];
                    // The inner path is re-joined with '\\' only for logging and passing on.
                    // FindResourceIdByPathInDrive splits on both separators again. Example:
                    // "Shared drives\\Team\\A\\b.txt" gives driveName "Team" and innerPath
                    // "A\\b.txt".
                    var innerPath = string.Join("\\", parts.Skip(1).ToArray());
                    Log.Info($"Detected Shared Drive: '{driveName}', path: '{innerPath}'");

                    // 1) Resolve driveId by name across all accounts
                    var driveId = ResolveDriveIdByName(driveName);
                    if (string.IsNullOrEmpty(driveId))
                    {
                        Log.Warning($"Could not resolve Shared Drive ID for name: {driveName}");
                        return null;
                    }

                    // 2) If the path is just the drive root, return the driveId itself
                    if (string.IsNullOrEmpty(innerPath))
                    {
                        Log.Info($"[SharedDrive] Path targets drive root. Returning driveId: {driveId}");
                        // A shared drive's ID also serves as the folder ID of its top level, so no
                        // file query is needed here.
                        return driveId;
                    }

                    // 3) Otherwise resolve within the shared drive using corpora=drive & driveId
                    return FindResourceIdByPathInDrive(innerPath, driveId);
                }
                
                // Handle My Drive paths (legacy format)
                if (relativePath.StartsWith("My Drive\\", StringComparison.OrdinalIgnoreCase) || 
                    relativePath.StartsWith("My Drive/", StringComparison.OrdinalIgnoreCase))
                {
                    // Remove "My Drive\" or "My Drive/" prefix
                    relativePath = relativePath.Substring("My Drive".Length).TrimStart('\\', '/');
                    Log.Info($"Path after 'My Drive': {relativePath}");
                    
                    if (string.IsNullOrEmpty(relativePath))
                    {
                        Log.Info($"Path is the root of My Drive");
                        return "root";
                    }
                }

                // Query Google Drive API to find file by path
                return FindResourceIdByPath(relativePath, "root");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error getting resource ID via API");
                return null;
            }
        }

        /// <summary>
        /// Enhanced method to find Google Drive resource ID by traversing the path hierarchy across all authenticated accounts.
        /// Uses enhanced search logic that tries each authenticated account until a resource is found.
        /// </summary>
        /// <param name="relativePath">The relative path within the drive.</param>
        /// <param name="parentId">The parent folder ID to start from.</param>
        /// <returns>The resource ID if found, null otherwise.</returns>
        private static string FindResourceIdByPath(string relativePath, string parentId)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                // An empty path means the parent itself is the target, so the starting ID is
                // returned unchanged.
                return parentId;
            }

            try
            {
                // Split path into components
                var pathComponents = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                // Each component is looked up in turn, with the previous component's ID as its
                // parent. Example: "A\\B\\c.txt" makes three queries, and the first miss returns
                // null. Every component searches all accounts again, so different levels may be
                // found through different accounts.
                string currentParentId = parentId;

                foreach (var component in pathComponents)
                {
                    // Use enhanced search that tries all authenticated accounts
                    var resourceId = FindResourceIdByNameAndParent(component, currentParentId);
                    
                    if (string.IsNullOrEmpty(resourceId))
                    {
                        Log.Warning($"Could not find resource ID for component: {component} in parent: {currentParentId}");
                        return null;
                    }
                    
                    currentParentId = resourceId;
                }
                
                return currentParentId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error finding resource ID by path: {relativePath}");
                return null;
            }
        }

        /// <summary>
        /// Traverse a path within a specific shared drive (corpora=drive and driveId=driveId).
        /// </summary>
        private static string FindResourceIdByPathInDrive(string relativePathInDrive, string driveId)
        {
            // Unlike FindResourceIdByPath, an empty inner path yields null here. The caller has
            // already returned the driveId for the drive-root case.
            if (string.IsNullOrEmpty(relativePathInDrive))
                return null;
            try
            {
                var pathComponents = relativePathInDrive.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                // The driveId is the parent of the drive's top-level items, so the walk starts
                // there.
                string currentParentId = driveId;
                foreach (var component in pathComponents)
                {
                    var resourceId = FindResourceIdByNameAndParentInDrive(component, currentParentId, driveId);
                    if (string.IsNullOrEmpty(resourceId))
                    {
                        Log.Warning($"[SharedDrive] Could not find component: {component} in parent: {currentParentId}");
                        return null;
                    }
                    currentParentId = resourceId;
                    Log.Info($"[SharedDrive] Found ID for '{component}': {currentParentId}");
                }
                return currentParentId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"[SharedDrive] Error finding resource ID by path: {relativePathInDrive} in drive {driveId}");
                return null;
            }
        }

        /// <summary>
        /// Enhanced method to find a file or folder by name within a specific parent folder across user drive and all accessible shared drives.
        /// Tries the primary account first, then all other authenticated accounts.
        /// </summary>
        /// <param name="name">The name of the file or folder.</param>
        /// <param name="parentId">The parent folder ID.</param>
        /// <returns>The resource ID if found, null otherwise.</returns>
        private static string FindResourceIdByNameAndParent(string name, string parentId)
        {
            try
            {
                Log.Info($"Finding resource ID for '{name}' in parent '{parentId}' across all authenticated accounts");
                
                // Log multi-account status for debugging
                GoogleDriveAuthenticationService.LogMultiAccountStatus();
                
                // Get all authenticated Drive services
                var driveServices = GoogleDriveAuthenticationService.GetAllDriveServices();
                if (driveServices.Count == 0)
                {
                    Log.Error("No authenticated Google Drive accounts available.");
                    return null;
                }
                
                Log.Info($"Found {driveServices.Count} authenticated Google Drive accounts to search");
                
                // Get the primary account key to try first
                var primaryAccountKey = GoogleDriveAuthenticationService.GetPrimaryAccountKey();
                // The primary account is queried first so its result wins whenever several
                // accounts can see the same name.
                var accountsToTry = new List<string>();
                
                // Add primary account first (if available)
                if (!string.IsNullOrEmpty(primaryAccountKey) && driveServices.ContainsKey(primaryAccountKey))
                {
                    accountsToTry.Add(primaryAccountKey);
                }
                
                // Add all other accounts
                foreach (var accountKey in driveServices.Keys)
                {
                    // Skipping the primary key here prevents querying it twice. If there is no
                    // primary key, or it has no service, every account is tried in dictionary
                    // order.
                    if (accountKey != primaryAccountKey)
                    {
                        accountsToTry.Add(accountKey);
                    }
                }
                
                // Try each account in order until we find the resource
                foreach (var accountKey in accountsToTry)
                {
                    var driveService = driveServices[accountKey];
                    // Accounts whose service entry is null are skipped rather than failing the
                    // whole search.
                    if (driveService == null) continue;
                    
                    var displayName = GoogleDriveAuthenticationService.GetAccountDisplayName(accountKey);
                    
                    try
                    {
                        var searchRequest = driveService.Files.List();
                        // Enforce exact name match instead of 'contains'
                        var escapedName = name.Replace("'", "\\'");
                        // Exact name equality keeps a component from matching siblings whose names
                        // only contain it. Trashed items are excluded so a deleted copy cannot
                        // shadow the live one.
                        var queryExact = $"name = '{escapedName}' and '{parentId}' in parents and trashed = false";
                        searchRequest.Q = queryExact;
                        // Include shortcutDetails to detect and resolve shortcut targets
                        searchRequest.Fields = "files(id, name, mimeType, parents, shortcutDetails/targetId)";
                        // Return multiple so we can pick a folder over a file if necessary
                        searchRequest.PageSize = 10;
                        searchRequest.SupportsAllDrives = true;
                        // Both flags are needed for the query to return items stored in shared
                        // drives as well as My Drive.
                        searchRequest.IncludeItemsFromAllDrives = true;

                        var result = searchRequest.Execute();
                        if (result?.Files != null && result.Files.Count > 0)
                        {
                            var files = result.Files;
                            
                            // Prefer folder if multiple results are returned
                            if (files.Count > 1)
                            {
                                var folder = files.FirstOrDefault(f => f.MimeType == "application/vnd.google-apps.folder");
                                if (folder != null)
                                {
                                    Log.Info($"Selected folder in {displayName}: {folder.Name} (ID: {folder.Id})");
                                    return folder.Id;
                                }
                            }
                            
                            var file = files[0];
                            
                            // If this is a shortcut, resolve to the target id
                            var resolvedFileId = file.Id;
                            // A shortcut is replaced by its target ID so the next path component
                            // is searched inside the real folder. A preferred folder is returned
                            // before this step, and a shortcut without a target keeps its own ID.
                            if (string.Equals(file.MimeType, "application/vnd.google-apps.shortcut", StringComparison.OrdinalIgnoreCase)
                                && file.ShortcutDetails != null
                                && !string.IsNullOrEmpty(file.ShortcutDetails.TargetId))
                            {
                                resolvedFileId = file.ShortcutDetails.TargetId;
                            }
                            
                            Log.Info($"Successfully found resource '{name}' in account {displayName}: {resolvedFileId}");
                            return resolvedFileId;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"Error searching in account {displayName}: {ex.Message}");
                        // A failing account does not end the search. An account that simply
                        // returns no match also falls through to the next one.
                        continue; // Try next account
                    }
                }
                
                Log.Warning($"Resource '{name}' not found in any authenticated Google Drive account");
                return null;
            }
            catch (Exception ex)
            {
                // Any unexpected error is reported as "not found" (null), so the path walk stops
                // at this component.
                Log.Exception(ex, $"Error finding resource ID for '{name}' in parent '{parentId}'");
                return null;
            }
        }

        /// <summary>
        /// Find a file or folder by name within a specific parent folder in a given Shared Drive (driveId).
        /// </summary>
        private static string FindResourceIdByNameAndParentInDrive(string name, string parentId, string driveId)
        {
            try
            {
                Log.Info($"[SharedDrive] Finding resource ID for '{name}' in parent '{parentId}' (drive {driveId}) across all authenticated accounts");
                var driveServices = GoogleDriveAuthenticationService.GetAllDriveServices();
                if (driveServices.Count == 0)
                {
                    Log.Error("No authenticated Google Drive accounts available.");
                    return null;
                }
                var primaryAccountKey = GoogleDriveAuthenticationService.GetPrimaryAccountKey();
                var accountsToTry = new List<string>();
                if (!string.IsNullOrEmpty(primaryAccountKey) && driveServices.ContainsKey(primaryAccountKey))
                    accountsToTry.Add(primaryAccountKey);
                foreach (var accountKey in driveServices.Keys)
                    if (accountKey != primaryAccountKey) accountsToTry.Add(accountKey);
                foreach (var accountKey in accountsToTry)
                {
                    var driveService = driveServices[accountKey];
                    if (driveService == null) continue;
                    var displayName = GoogleDriveAuthenticationService.GetAccountDisplayName(accountKey);
                    try
                    {
                        var searchRequest = driveService.Files.List();
                        var escapedName = name.Replace("'", "\\'");
                        var queryExact = $"name = '{escapedName}' and '{parentId}' in parents and trashed = false";
                        searchRequest.Q = queryExact;
                        searchRequest.Fields = "files(id, name, mimeType, parents, shortcutDetails/targetId)";
                        searchRequest.PageSize = 10;
                        searchRequest.SupportsAllDrives = true;
                        searchRequest.IncludeItemsFromAllDrives = true;
                        // Corpora "drive" with DriveId limits the search to this one shared drive,
                        // so same-named items elsewhere cannot match.
                        searchRequest.Corpora = "drive";
                        searchRequest.DriveId = driveId;

                        var result = searchRequest.Execute();
                        if (result?.Files != null && result.Files.Count > 0)
                        {
                            var files = result.Files;
                            if (files.Count > 1)
                            {
                                var folder = files.FirstOrDefault(f => f.MimeType == "application/vnd.google-apps.folder");
                                if (folder != null)
                                {
                                    Log.Info($"[SharedDrive] Selected folder in {displayName}: {folder.Name} (ID: {folder.Id})");
                                    return folder.Id;
                                }
                            }
                            var file = files[0];
                            var resolvedId = file.Id;
                            if (string.Equals(file.MimeType, "application/vnd.google-apps.shortcut", StringComparison.OrdinalIgnoreCase)
                                && file.ShortcutDetails != null
                                && !string.IsNullOrEmpty(file.ShortcutDetails.TargetId))
                            {
                                resolvedId = file.ShortcutDetails.TargetId;
                            }
                            Log.Info($"[SharedDrive] Successfully found resource '{name}' in account {displayName}: {resolvedId}");
                            return resolvedId;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the loop moves on to the next account.
                        Log.Warning($"[SharedDrive] Error searching in account {displayName}: {ex.Message}");
                    }
                }
                Log.Warning($"[SharedDrive] Resource '{name}' not found in any authenticated Google Drive account (drive {driveId})");
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"[SharedDrive] Error finding resource ID for '{name}' in parent '{parentId}' (drive {driveId})");
                return null;
            }
        }

        /// <summary>
        /// Resolve a Shared Drive driveId by its display name across all authenticated accounts with caching.
        /// </summary>
        private static string ResolveDriveIdByName(string driveName)
        {
            if (string.IsNullOrEmpty(driveName)) return null;
            
            // Check cache first
            if (GoogleDriveCache.TryGetDriveId(driveName, out var cachedDriveId))
            {
                Log.Info($"[SharedDrive] Using cached driveId for '{driveName}': {cachedDriveId}");
                return cachedDriveId;
            }
            
            try
            {
                Log.Info($"[SharedDrive] Resolving drive ID for '{driveName}' across all authenticated accounts");
                var driveServices = GoogleDriveAuthenticationService.GetAllDriveServices();
                if (driveServices.Count == 0)
                {
                    Log.Error("No authenticated Google Drive accounts available.");
                    return null;
                }

                // Prefer primary account first, then others
                var primaryAccountKey = GoogleDriveAuthenticationService.GetPrimaryAccountKey();
                var orderedAccounts = new List<string>();
                if (!string.IsNullOrEmpty(primaryAccountKey) && driveServices.ContainsKey(primaryAccountKey))
                    orderedAccounts.Add(primaryAccountKey);
                foreach (var key in driveServices.Keys)
                    if (key != primaryAccountKey) orderedAccounts.Add(key);

                foreach (var accountKey in orderedAccounts)
                {
                    var driveService = driveServices[accountKey];
                    if (driveService == null) continue;
                    var displayName = GoogleDriveAuthenticationService.GetAccountDisplayName(accountKey);
                    try
                    {
                        var listReq = driveService.Drives.List();
                        // Only the first page of up to 100 drives per account is examined.
                        listReq.PageSize = 100;
                        listReq.Fields = "drives(id,name)";
                        var drivesList = listReq.Execute();
                        if (drivesList?.Drives != null && drivesList.Drives.Count > 0)
                        {
                            // Exact match first
                            var exact = drivesList.Drives.FirstOrDefault(d => string.Equals(d.Name, driveName, StringComparison.OrdinalIgnoreCase));
                            if (exact != null)
                            {
                                GoogleDriveCache.SetDriveId(driveName, exact.Id);
                                return exact.Id;
                            }
                            // Fallback to contains match
                            var contains = drivesList.Drives.FirstOrDefault(d => d.Name != null && d.Name.IndexOf(driveName, StringComparison.OrdinalIgnoreCase) >= 0);
                            if (contains != null)
                            {
                                GoogleDriveCache.SetDriveId(driveName, contains.Id);
                                return contains.Id;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one account is logged and the next account is tried.
                        Log.Warning($"[SharedDrive] Error searching for drives in account {displayName}: {ex.Message}");
                    }
                }

                Log.Warning($"[SharedDrive] Shared drive '{driveName}' not found in any authenticated Google Drive account");
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"[SharedDrive] Error resolving driveId for '{driveName}'");
                return null;
            }
        }
    }
}
