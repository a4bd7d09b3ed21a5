using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace ThymeApp
{
    /// <summary>
    /// Utility class for detecting and retrieving Google Drive paths on the system
    /// </summary>
    internal static class GoogleDrivePathDetector
    {
        // Cache for detected Google Drive paths to avoid repeated API calls
        private static List<string> _cachedGoogleDrivePaths;
        /// <summary>
        /// The cache is static and unsynchronised. Concurrent callers can each rebuild it and
        /// overwrite each other.
        /// </summary>
        private static DateTime _lastPathsRefresh = DateTime.MinValue;
        /// <summary>
        /// Path results are reused for 5 minutes after a successful scan. The failure path does not
        /// update the timestamp, so the next call scans again.
        /// </summary>
        private static readonly TimeSpan _cacheTimeout = TimeSpan.FromMinutes(5); // Refresh cache every 5 minutes

        /// <summary>
        /// Determines if a given path is within Google Drive's sync directory
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>True if the path is in Google Drive, false otherwise</returns>
        public static bool IsGoogleDrivePath(string path)
        {
            // Quick validation
            if (string.IsNullOrEmpty(path))
                return false;
                
            // Check if this is just the user's home directory - these can cause false positives
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The comparison is exact text only. A trailing separator, as in a profile path ending
            // with "\", gets past this check.
            if (string.Equals(path, userProfile, StringComparison.OrdinalIgnoreCase))
            {
                return false; // The user profile directory itself is not a Google Drive path
            }
            
            // First check if this path is on a mapped drive that might be Google Drive
            try
            {
                // Check if this is using a drive letter mapped to Google Drive
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                // The drive's root letter is a prefix of every path on that drive, so a volume
                // label containing both "Google" and "Drive" marks the whole volume.
                foreach (DriveInfo drive in allDrives)
                {
                    // drive.Name is a root such as "C:\". Relative paths never match here.
                    if (path.StartsWith(drive.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // This path is on this drive - check if the drive itself is Google Drive
                        try
                        {
                            // Look for signs this is a Google Drive mapped drive
                            if (drive.VolumeLabel != null && 
                                (drive.VolumeLabel.Contains("Google") && 
                                 drive.VolumeLabel.Contains("Drive")))
                            {
                                Log.Info($"Detected Google Drive mapped drive: {drive.Name} with label {drive.VolumeLabel}");
                                // The label test is case-sensitive, so a lower-case label does not
                                // match.
                                return true;
                            }
                        }
                        catch (Exception) 
                        {
                            // Ignore errors with specific drive query
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while listing drives falls back to the path-list check below rather
                // than returning false.
                Log.Exception(ex, "Error checking drive information");
            }
            
            // Get all Google Drive paths
            var googleDrivePaths = GetAllGoogleDrivePaths();
            // This may trigger a full scan, including API and registry lookups, when the cache has
            // expired.
            if (googleDrivePaths.Count == 0)
                return false; // No Google Drive detected
            
            // For efficiency, do a simple prefix check first before more complex normalization
            foreach (var gdPath in googleDrivePaths)
            {
                // A prefix check with a separator boundary, so a base path "D:\Drive" does not
                // match "D:\Drive2\x".
                if (path.StartsWith(gdPath, StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == gdPath.Length ||
                     gdPath.EndsWith("\\") || gdPath.EndsWith("/") ||
                     path[gdPath.Length] == '\\' || path[gdPath.Length] == '/'))
                {
                    // For paths that exactly match the user profile, do an additional check
                    // to make sure it's actually a Google Drive sync path
                    if (gdPath.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        // Check if the path contains likely Google Drive path markers
                        // This stops us from matching the user's home folder unless it's actually
                        // configured as a Google Drive sync path
                        string afterUserProfile = gdPath.Substring(userProfile.Length).TrimStart('\\', '/');
                        if (string.IsNullOrEmpty(afterUserProfile) || 
                            (!afterUserProfile.Contains("Google") && 
                             !afterUserProfile.Contains("Drive") && 
                             !afterUserProfile.Contains("OneDrive") && 
                             !afterUserProfile.Equals(".drive", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Skips only this candidate. Later entries in the list are still
                            // checked.
                            continue; // Skip this match as it's just the user folder without Drive markers
                        }
                    }
                    
                    // The first match wins, and the list is ordered by GetPathPriority, highest
                    // first.
                    Log.Info($"Path is in Google Drive: {path} (Google Drive path: {gdPath})");
                    return true;
                }
            }
            
            // Reaching here means no listed root prefixed the path, or every match that did was
            // rejected by the profile-marker rule.
            return false;
        }
        

        
        /// <summary>
        /// Gets all detected Google Drive paths on the system using multiple detection methods
        /// </summary>
        /// <returns>List of all local Google Drive paths</returns>
        public static List<string> GetAllGoogleDrivePaths()
        {
            // Use cached results if available and not expired
            if (_cachedGoogleDrivePaths != null && 
                DateTime.Now - _lastPathsRefresh < _cacheTimeout)
            {
                Log.Info($"Using cached Google Drive paths ({_cachedGoogleDrivePaths.Count} paths)");
                // The cached list itself is returned, not a copy, so callers that change it change
                // the cache.
                return _cachedGoogleDrivePaths;
            }

            var paths = new List<string>();
            
            try
            {
                Log.Info("Starting comprehensive Google Drive path detection");
                
                // Method 1: API-based path detection (highest priority when authenticated)
                if (GoogleDriveAuthenticationManager.IsAuthenticated() && 
                    GoogleDriveAuthenticationManager.EnsureValidAuthentication())
                {
                    // The API step adds no paths. GetGoogleDrivePathsFromAPI only confirms the
                    // connection.
                    Log.Info("Using API-based path detection (highest priority)");
                    var apiPaths = GetGoogleDrivePathsFromAPI();
                    paths.AddRange(apiPaths);
                }

                // Method 2: Registry-based detection (backup method)
                Log.Info("Starting registry-based detection");
                // Each source adds its results in order, and duplicates are removed in the LINQ
                // step below.
                var registryPaths = GoogleDriveRegistryDetector.GetGoogleDrivePathsFromRegistry();
                paths.AddRange(registryPaths);
                
                // Method 3: Common locations detection
                Log.Info("Starting common locations detection");
                var commonPaths = GoogleDriveRegistryDetector.GetGoogleDrivePathsFromCommonLocations();
                paths.AddRange(commonPaths);
                
                // Method 4: Search for Google Drive folders by structure
                Log.Info("Starting drive scanning detection");
                var driveScanPaths = GoogleDriveRegistryDetector.SearchForGoogleDriveFolders();
                paths.AddRange(driveScanPaths);

                // Clean and deduplicate paths
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Directory.Exists drops stale or unreachable entries. Distinct ignores case,
                // keeping the first spelling seen.
                _cachedGoogleDrivePaths = paths
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Where(p => !string.Equals(p, userProfile, StringComparison.OrdinalIgnoreCase))
                    .Where(p => Directory.Exists(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(p => GetPathPriority(p))
                    .ToList();

                // Set even when the list is empty, so a machine with no Drive folder is not
                // rescanned for 5 minutes.
                _lastPathsRefresh = DateTime.Now;

                if (_cachedGoogleDrivePaths.Count > 0)
                {
                    Log.Info($"Successfully detected {_cachedGoogleDrivePaths.Count} Google Drive paths:");
                    foreach (var path in _cachedGoogleDrivePaths)
                    {
                        string source = GetPathDetectionSource(path);
                        Log.Info($"{path} (Source: {source})");
                    }
                }
                else
                {
                    Log.Warning("No Google Drive paths found - Google Drive may not be installed or configured");
                }

                return _cachedGoogleDrivePaths;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in comprehensive Google Drive path detection");
                // Errors return an empty list without touching the cache, so the old cache, if
                // any, stays in place but is expired.
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets the primary Google Drive path (for backward compatibility)
        /// </summary>
        /// <returns>Primary Google Drive path or null if not found</returns>
        public static string GetGoogleDrivePath()
        {
            var paths = GetAllGoogleDrivePaths();
            // Returns the highest-priority path, or null when none are found.
            return paths.Count > 0 ? paths[0] : null;
        }

        /// <summary>
        /// Gets the path relative to Google Drive
        /// </summary>
        /// <param name="localPath">The full local path</param>
        /// <returns>Relative path within Google Drive for URI generation</returns>
        public static string GetRelativeGoogleDrivePath(string localPath)
        {
            // Returns null for null or empty input, for no detected roots, and for paths outside
            // every root.
            if (string.IsNullOrEmpty(localPath))
                return null;
            
            // Normalize the path to ensure consistent comparison
            localPath = localPath.Replace('/', '\\');
            
            // If path is a directory, ensure it ends with '\'
            if (Directory.Exists(localPath) && !localPath.EndsWith("\\"))
            {
                // The trailing separator lets a path equal to a root match that root's normalised
                // prefix and give an empty remainder.
                localPath += "\\";
            }
            
            // Find all Google Drive paths and pick the most appropriate one
            var googleDrivePaths = GetAllGoogleDrivePaths();
            if (googleDrivePaths.Count == 0)
            {
                Log.Warning("No Google Drive paths found");
                return null;
            }
            
            // Sort paths by length (descending) to try longer paths first
            // This ensures more specific paths match before their parents
            var sortedPaths = googleDrivePaths.OrderByDescending(p => p.Length).ToList();
            
            Log.Info($"Checking {sortedPaths.Count} Google Drive paths for match with {localPath}");
            
            string matchedBasePath = null;
            
            // Try exact matching with normalized paths first
            foreach (var googleDrivePath in sortedPaths)
            {
                // Normalize the base path
                string normalizedBasePath = googleDrivePath.Replace('/', '\\');
                
                // Ensure it ends with a backslash for consistent prefix comparison
                if (!normalizedBasePath.EndsWith("\\"))
                {
                    // The separator boundary stops "D:\Drive" from matching "D:\Drive2\".
                    normalizedBasePath += "\\";
                }
                
                // Check if the local path starts with this Google Drive path
                if (localPath.StartsWith(normalizedBasePath, StringComparison.OrdinalIgnoreCase))
                {
                    matchedBasePath = normalizedBasePath;
                    Log.Info($"Found matching Google Drive path: {matchedBasePath}");
                    break;
                }
            }
            
            // If no match found, log and return null
            if (string.IsNullOrEmpty(matchedBasePath))
            {
                Log.Warning($"No matching Google Drive path found for: {localPath}");
                return null;
            }
            
            // Calculate the relative path by removing the base path
            string relativePath = localPath.Substring(matchedBasePath.Length).TrimStart('\\', '/');
            
            // Special case for paths that are exactly the same as a Google Drive path
            if (string.IsNullOrEmpty(relativePath) && matchedBasePath.EndsWith("\\"))
            {
                // parentDir is not used anywhere below.
                string parentDir = Path.GetDirectoryName(matchedBasePath.TrimEnd('\\'));
                if (string.Equals(Path.GetFileName(matchedBasePath.TrimEnd('\\')), "My Drive", StringComparison.OrdinalIgnoreCase))
                {
                    // We're at the My Drive folder itself
                    Log.Info("Adding 'My Drive' to relative path for special handling");
                    // A path equal to a root named "My Drive" returns "My Drive" rather than an
                    // empty string. Any other exact root returns "".
                    relativePath = "My Drive";
                }
            }
            
            // Add special handling for paths that have "My Drive" as a subfolder
            if (!string.IsNullOrEmpty(relativePath) && 
                !matchedBasePath.EndsWith("My Drive\\", StringComparison.OrdinalIgnoreCase))
            {
                // Check if this path is within a My Drive folder
                if (relativePath.StartsWith("My Drive\\", StringComparison.OrdinalIgnoreCase))
                {
                    // This branch only logs. The relative path is returned unchanged.
                    string trimmedPath = relativePath;
                    Log.Info($"Path contains 'My Drive' subfolder: {trimmedPath}");
                }
            }
            
            Log.Info($"Relative path: {relativePath}");
            
            // Backslash separators are kept, so URI builders must convert them.
            return relativePath;
        }
        
        /// <summary>
        /// Check if Google Drive application is currently running
        /// </summary>
        /// <returns>True if Google Drive is running</returns>
        public static bool IsGoogleDriveRunning()
        {
            try
            {
                // Check for Google Drive process
                var processNames = new[] { "GoogleDriveFS", "GoogleDrive", "BackupAndSync" };
                
                // Compares process names without the .exe suffix. Any one of them running counts.
                return processNames.Any(name => Process.GetProcessesByName(name).Length > 0);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error checking Google Drive process");
                // A failure to read processes is reported as not running.
                return false;
            }
        }
        
        /// <summary>
        /// Get Google Drive paths via API (highest priority method)
        /// </summary>
        private static List<string> GetGoogleDrivePathsFromAPI()
        {
            var paths = new List<string>();
            
            try
            {
                if (!GoogleDriveAuthenticationManager.IsAuthenticated())
                {
                    Log.Info("Not authenticated with Google Drive API");
                    return paths;
                }

                Log.Info("Attempting to discover Google Drive paths via API");
                
                // Get user info to confirm authentication
                var request = GoogleDriveAuthenticationManager.DriveService.About.Get();
                // The storageQuota field is fetched but not used. The call only confirms the
                // connection.
                request.Fields = "user(displayName,emailAddress),storageQuota";
                var aboutInfo = request.Execute();
                
                Log.Info($"Connected to Google Drive API as: {aboutInfo.User.DisplayName} ({aboutInfo.User.EmailAddress})");
                
                Log.Info("API-based path discovery completed successfully");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in API-based Google Drive path detection");
            }
            
            // Always empty, so this method never adds paths to detection.
            return paths;
        }

        /// <summary>
        /// Calculate path priority for sorting (higher = better)
        /// </summary>
        private static int GetPathPriority(string path)
        {
            if (string.IsNullOrEmpty(path))
                return 0;
                
            // Scores add up. For example, a profile path containing "Google" with a "My Drive"
            // child scores 50 + 30 + 20 + 10 = 90, plus 100 when signed in.
            int priority = 0;
            
            // Highest priority for API-authenticated (sure to be Google Drive)
            if (GoogleDriveAuthenticationManager.IsAuthenticated())
                priority += 100;
                
            // High priority for registry-detected paths
            if (path.Contains("DriveFS") || path.Contains("Google"))
                priority += 50;
                
            // Medium priority for paths with typical Google Drive structure
            if (Directory.Exists(Path.Combine(path, "My Drive")))
                priority += 30;
                
            // Lower priority for basic structure indicators
            if (IsLikelyGoogleDrivePath(path))
                priority += 20;
                
            // Small boost for paths under the user profile
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (path.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
                priority += 10;
                
            return priority;
        }

        /// <summary>
        /// Get detection source for a path (for logging)
        /// </summary>
        private static string GetPathDetectionSource(string path)
        {
            // Labels come from text heuristics only. They do not record which method actually
            // found the path.
            if (path.Contains("DriveFS"))
                return "Registry (DriveFS)";
            if (path.Contains("Google"))
                return "Registry/Common";
            if (Directory.Exists(Path.Combine(path, "My Drive")))
                return "Metadata Detection";
            return "Drive Scanning";
        }

        /// <summary>
        /// Check if a path looks like a Google Drive sync folder
        /// </summary>
        private static bool IsLikelyGoogleDrivePath(string path)
        {
            return GoogleDrivePathUtils.IsLikelyGoogleDrivePath(path);
        }
    }
    
    /// <summary>
    /// Utility methods for Google Drive path detection
    /// </summary>
    internal static class GoogleDrivePathUtils
    {
        /// <summary>
        /// Determines if a path looks like a Google Drive path based on structure
        /// </summary>
        public static bool IsLikelyGoogleDrivePath(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    return false;
                    
                // Look for common Google Drive markers
                string[] markers = { ".tmp", "desktop.ini", ".file-revisions-by-id", ".gdrive", ".shortcut-targets-by-id" };
                
                foreach (var marker in markers)
                {
                    if (File.Exists(Path.Combine(path, marker)) || Directory.Exists(Path.Combine(path, marker)))
                        return true;
                }
                
                // Check for typical My Drive structure
                if (Directory.Exists(Path.Combine(path, "My Drive")))
                    return true;
                    
                // Look for typical Google Drive folder names
                string folderName = Path.GetFileName(path).ToLower();
                if ((folderName.Contains("google") && folderName.Contains("drive")) || 
                    folderName.Contains("gdrive"))
                    return true;
                    
                return false;
            }
            catch
            {
                // Any IO or access error counts as not a Drive path.
                return false;
            }
        }
    }
}
