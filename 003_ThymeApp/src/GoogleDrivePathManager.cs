using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ThymeApp
{
    /// <summary>
    /// Manages Google Drive path detection and resolution including DriveFS and Streaming modes
    /// </summary>
    public static class GoogleDrivePathManager
    {
        /// <summary>
        /// Null means detection has not run yet or the cache was cleared; an empty list is a valid
        /// cached result and still counts as cached.
        /// </summary>
        private static List<string> _cachedGoogleDrivePaths = null;
        private static DateTime _lastPathsRefresh = DateTime.MinValue;
        private static readonly TimeSpan _cacheTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Determines if the given path is a Google Drive path
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>True if the path is a Google Drive path, false otherwise</returns>
        public static bool IsGoogleDrivePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Warning("[GoogleDrive] IsGoogleDrivePath: path is null or empty");
                return false;
            }

            // Exclude user profile directory paths from Google Drive detection
            string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // This only excludes an exact match on the profile folder itself. Its subfolders, such
            // as "<profile>\Google Drive", still go through the checks below.
            if (string.Equals(path, userProfilePath, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("[GoogleDrive] IsGoogleDrivePath: Excluded user profile directory");
                return false;
            }

            // First try path pattern detection
            if (IsGoogleDrivePathPattern(path))
            {
                Log.Info($"[GoogleDrive] IsGoogleDrivePath: Detected Google Drive path pattern: {path}");
                return true;
            }

            // Check for Google Drive volume labels
            try
            {
                var drives = DriveInfo.GetDrives();
                Log.Info($"[GoogleDrive] IsGoogleDrivePath: Checking {drives.Length} drives for volume labels");
                
                foreach (var drive in drives)
                {
                    // DriveInfo.Name has the form "G:\", so this is a case-insensitive drive-root
                    // prefix test on the path.
                    if (path.StartsWith(drive.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // IsReady is checked before VolumeLabel, because reading the label of
                            // a drive that is not ready throws. The inner catch lets one bad drive
                            // fail without stopping the loop.
                            if (drive.IsReady && IsGoogleDriveVolumeLabel(drive.VolumeLabel))
                            {
                                Log.Info($"[GoogleDrive] IsGoogleDrivePath: Detected Google Drive mapped drive: {drive.Name} (Label: {drive.VolumeLabel})");
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning($"[GoogleDrive] IsGoogleDrivePath: Error checking drive label for {drive.Name}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[GoogleDrive] IsGoogleDrivePath: Error checking mapped drives: {ex.Message}");
            }

            // Fall back to checking against all detected Google Drive paths
            var googleDrivePaths = GetAllGoogleDrivePaths();
            Log.Info($"[GoogleDrive] IsGoogleDrivePath: Checking against {googleDrivePaths.Count} detected Google Drive paths");
            
            foreach (var googlePath in googleDrivePaths)
            {
                if (path.StartsWith(googlePath, StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == googlePath.Length ||
                     googlePath.EndsWith("\\") || googlePath.EndsWith("/") ||
                     path[googlePath.Length] == '\\' || path[googlePath.Length] == '/'))
                {
                    Log.Info($"[GoogleDrive] IsGoogleDrivePath: Match found with detected path: {googlePath}");
                    return true;
                }
            }

            Log.Info($"[GoogleDrive] IsGoogleDrivePath: No match found for path: {path}");
            return false;
        }

        /// <summary>
        /// Gets all possible Google Drive paths on the system
        /// </summary>
        /// <returns>List of all detected Google Drive paths</returns>
        public static List<string> GetAllGoogleDrivePaths()
        {
            // Return cached results if still valid
            if (_cachedGoogleDrivePaths != null && 
                DateTime.Now - _lastPathsRefresh < _cacheTimeout)
            {
                // Hand out a copy so callers cannot add to or remove from the cached list.
                return new List<string>(_cachedGoogleDrivePaths);
            }

            var paths = new List<string>();

            try
            {
                Log.Info("[GoogleDrive] Starting comprehensive path detection");

                // Method 1: Registry-based detection (DriveFS mount points)
                var registryPaths = GetGoogleDrivePathsFromRegistry();
                paths.AddRange(registryPaths);

                // Method 2: Common installation paths
                var commonPaths = GetCommonGoogleDrivePaths();
                paths.AddRange(commonPaths);

                // Method 3: Environment variable checks
                var envPaths = GetGoogleDrivePathsFromEnvironment();
                paths.AddRange(envPaths);

                // Method 4: Pattern-based detection (scan drives for Google Drive patterns)
                var patternPaths = GetGoogleDriveRootsFromPattern();
                paths.AddRange(patternPaths);

                // Remove duplicates and invalid paths
                paths = paths
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Select(p => p.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(p => Directory.Exists(p))
                    .ToList();

                // Cache the results
                _cachedGoogleDrivePaths = paths;
                // The refresh time uses local time, and the five-minute window is measured against
                // DateTime.Now in the same clock.
                _lastPathsRefresh = DateTime.Now;

                Log.Info($"[GoogleDrive] Path detection completed. Found {paths.Count} valid paths");
                // The cache holds this same list instance, so the caller gets a copy here too.
                return new List<string>(paths);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error during Google Drive path detection");
                // The cache fields are not touched on failure, so the next call runs detection
                // again instead of serving an empty result for five minutes.
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets relative Google Drive path from absolute path using universal detection
        /// </summary>
        /// <param name="absolutePath">The absolute path</param>
        /// <returns>Relative path from Google Drive root, or null if not Google Drive path</returns>
        public static string GetRelativeGoogleDrivePath(string absolutePath)
        {
            if (string.IsNullOrEmpty(absolutePath))
            {
                Log.Warning("[GoogleDrive] GetRelativeGoogleDrivePath: absolutePath is null or empty");
                return null;
            }
            
            var googleDrivePaths = GetAllGoogleDrivePaths();
            Log.Info($"[GoogleDrive] Checking against {googleDrivePaths.Count} Google Drive paths");
            
            // Sort paths by length (longest first) to match most specific paths first
            var sortedPaths = googleDrivePaths.OrderByDescending(p => p.Length).ToList();
            
            foreach (var googlePath in sortedPaths)
            {
                if (absolutePath.StartsWith(googlePath, StringComparison.OrdinalIgnoreCase) &&
                    (absolutePath.Length == googlePath.Length ||
                     googlePath.EndsWith("\\") || googlePath.EndsWith("/") ||
                     absolutePath[googlePath.Length] == '\\' || absolutePath[googlePath.Length] == '/'))
                {
                    // A root ending in a separator, such as "G:\", leaves no leading separator. A
                    // root without one, such as "G:\My Drive", leaves "\a\b.txt", and the next
                    // step handles that.
                    string relativePath = absolutePath.Substring(googlePath.Length);
                    // Only one leading separator is removed. A path equal to the root gives an
                    // empty string, not null.
                    if (relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
                    {
                        relativePath = relativePath.Substring(1);
                    }
                    
                    // The relative path is always returned with forward slashes, whatever
                    // separators the input used.
                    string normalizedPath = relativePath.Replace('\\', '/');
                    Log.Info($"[GoogleDrive] Final relative path: '{normalizedPath}' (using base path: '{googlePath}')");
                    return normalizedPath;
                }
            }
            
            Log.Warning($"[GoogleDrive] No matching Google Drive path found for: {absolutePath}");
            return null;
        }

        /// <summary>
        /// Clears the cached Google Drive paths to force refresh on next detection
        /// </summary>
        public static void ClearPathCache()
        {
            _cachedGoogleDrivePaths = null;
            // Resetting to MinValue makes the age exceed the timeout as well, so either field
            // alone would force a refresh.
            _lastPathsRefresh = DateTime.MinValue;
            Log.Info("Google Drive path cache cleared");
        }

        /// <summary>
        /// Scans all drives to identify Google Drive root paths by content patterns
        /// </summary>
        /// <returns>List of Google Drive root paths found through pattern matching</returns>
        private static List<string> GetGoogleDriveRootsFromPattern()
        {
            var roots = new List<string>();
            
            try
            {
                Log.Info("Starting pattern-based Google Drive root detection");
                
                var drives = DriveInfo.GetDrives();
                Log.Info($"Checking {drives.Length} drives for Google Drive content patterns");

                foreach (var drive in drives)
                {
                    try
                    {
                        // Drives that are not ready or are CD-ROMs are skipped before any
                        // Directory.Exists probe under them.
                        if (!drive.IsReady || drive.DriveType == DriveType.CDRom)
                        {
                            Log.Info($"Skipping drive {drive.Name} (not ready or CD-ROM)");
                            continue;
                        }

                        string driveLetter = drive.Name;
                        Log.Info($"Checking drive {driveLetter} for Google Drive content patterns");

                        // Check for typical Google Drive folder patterns
                        var indicators = new[] { "My Drive", "Shared Drives", "Shared drives", "Google Drive" };
                        bool hasIndicator = false;
                        // The first indicator folder found at the drive root is enough, so the
                        // loop stops there.
                        foreach (var indicator in indicators)
                        {
                            if (Directory.Exists(Path.Combine(driveLetter, indicator)))
                            {
                                Log.Info($"Found Google Drive indicator '{indicator}' in drive {driveLetter}");
                                hasIndicator = true;
                                break;
                            }
                        }

                        if (hasIndicator)
                        {
                            // The drive root is recorded, not the indicator folder. Relative paths
                            // computed from it therefore start with that folder name, e.g. "My
                            // Drive/...".
                            roots.Add(driveLetter);
                            Log.Info($"Added Google Drive root path: {driveLetter}");
                        }
                        else
                        {
                            Log.Info($"No Google Drive content patterns found in drive {driveLetter}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one drive is logged, and the remaining drives are still
                        // scanned.
                        Log.Warning($"Error checking drive {drive.Name} for Google Drive patterns: {ex.Message}");
                    }
                }

                Log.Info($"Pattern-based detection found {roots.Count} Google Drive root paths");
                return roots;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error during pattern-based Google Drive root detection");
                return roots;
            }
        }

        /// <summary>
        /// Determines if a path follows Google Drive patterns
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>True if the path matches Google Drive patterns, false otherwise</returns>
        public static bool IsGoogleDrivePathPattern(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            // Check for common Google Drive path patterns
            if (path.IndexOf("Shared Drives", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("Shared drives", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Check for "My Drive" pattern
            if (path.IndexOf("My Drive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Check for Google Drive indicators in the path
            if (path.IndexOf("Google Drive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("GoogleDrive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if a volume label indicates a Google Drive drive
        /// </summary>
        /// <param name="volumeLabel">The volume label to check</param>
        /// <returns>True if the volume label indicates Google Drive, false otherwise</returns>
        public static bool IsGoogleDriveVolumeLabel(string volumeLabel)
        {
            if (string.IsNullOrEmpty(volumeLabel))
                return false;

            // Common Google Drive volume label patterns
            if (volumeLabel.IndexOf("Google", StringComparison.OrdinalIgnoreCase) >= 0 &&
                volumeLabel.IndexOf("Drive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Specific Google Drive volume label patterns
            if (volumeLabel.IndexOf("Shared", StringComparison.OrdinalIgnoreCase) >= 0 ||
                volumeLabel.IndexOf("Team", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        #region Private Detection Methods

        /// <summary>
        /// Each check below catches its own exceptions, so a failure in one registry source does
        /// not stop the others.
        /// </summary>
        private static List<string> GetGoogleDrivePathsFromRegistry()
        {
            var paths = new List<string>();

            try
            {
                Log.Info("Starting registry-based Google Drive path detection");

                // Method 1: Check DriveFS mount points
                CheckDriveFSRegistryKeys(paths);

                // Method 2: Check legacy Google Drive registry
                CheckLegacyDriveRegistryKeys(paths);

                // Method 3: Check SyncTargets registry data
                CheckSyncTargetsData(paths);

                // Method 4: Check File Stream registry
                CheckFileStreamRegistryKeys(paths);

                Log.Info($"Registry detection found {paths.Count} potential paths");
                return paths;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error during registry-based Google Drive path detection");
                return paths;
            }
        }

        private static void CheckDriveFSRegistryKeys(List<string> paths)
        {
            try
            {
                // Check HKCU\Software\Google\DriveFS
                using (var driveFSKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\DriveFS"))
                {
                    if (driveFSKey != null)
                    {
                        string mountPoint = driveFSKey.GetValue("MountPoint") as string;
                        // A mount point is only added if the directory exists now. HKCU and HKLM
                        // may both report the same folder; duplicates are removed in
                        // GetAllGoogleDrivePaths.
                        if (!string.IsNullOrEmpty(mountPoint) && Directory.Exists(mountPoint))
                        {
                            paths.Add(mountPoint);
                            Log.Info($"Found DriveFS mount point (HKCU): {mountPoint}");
                        }
                    }
                }

                // Check HKLM\Software\Google\DriveFS
                using (var driveFSKey = Registry.LocalMachine.OpenSubKey(@"Software\Google\DriveFS"))
                {
                    if (driveFSKey != null)
                    {
                        string mountPoint = driveFSKey.GetValue("MountPoint") as string;
                        if (!string.IsNullOrEmpty(mountPoint) && Directory.Exists(mountPoint))
                        {
                            paths.Add(mountPoint);
                            Log.Info($"Found DriveFS mount point (HKLM): {mountPoint}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Error checking DriveFS registry keys: {ex.Message}");
            }
        }

        private static void CheckLegacyDriveRegistryKeys(List<string> paths)
        {
            try
            {
                // Check HKCU\Software\Google\Drive
                using (var driveKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\Drive"))
                {
                    if (driveKey != null)
                    {
                        string syncRootFolder = driveKey.GetValue("SyncRootFolder") as string;
                        if (!string.IsNullOrEmpty(syncRootFolder) && Directory.Exists(syncRootFolder))
                        {
                            paths.Add(syncRootFolder);
                            Log.Info($"Found legacy Drive sync folder: {syncRootFolder}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Error checking legacy Drive registry keys: {ex.Message}");
            }
        }

        private static void CheckSyncTargetsData(List<string> paths)
        {
            try
            {
                // Check HKCU\Software\Google\DriveFS\Share\SyncTargets
                using (var shareKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\DriveFS\Share"))
                {
                    if (shareKey != null)
                    {
                        // The "as" cast yields null when the value is missing or stored as a
                        // non-binary type, and that case is skipped.
                        byte[] syncTargets = shareKey.GetValue("SyncTargets") as byte[];
                        if (syncTargets != null)
                        {
                            Log.Info("Found SyncTargets data, parsing...");
                            var parsedPaths = ParseSyncTargetsData(syncTargets);
                            paths.AddRange(parsedPaths);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Error checking SyncTargets data: {ex.Message}");
            }
        }

        private static void CheckFileStreamRegistryKeys(List<string> paths)
        {
            try
            {
                // Check HKCU\Software\Google\Drive File Stream
                using (var fileStreamKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\Drive File Stream"))
                {
                    if (fileStreamKey != null)
                    {
                        string mountPoint = fileStreamKey.GetValue("MountPoint") as string;
                        if (!string.IsNullOrEmpty(mountPoint) && Directory.Exists(mountPoint))
                        {
                            paths.Add(mountPoint);
                            Log.Info($"Found File Stream mount point: {mountPoint}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Error checking File Stream registry keys: {ex.Message}");
            }
        }

        private static List<string> ParseSyncTargetsData(byte[] syncTargets)
        {
            var paths = new List<string>();

            try
            {
                // Parse the SyncTargets byte array to extract drive letters
                string syncString = System.Text.Encoding.Unicode.GetString(syncTargets);
                
                // Look for drive letter patterns (e.g., "G:", "H:", etc.)
                var driveMatches = System.Text.RegularExpressions.Regex.Matches(syncString, @"[A-Z]:\\[^\\/:*?""<>|\x00-\x1f]*(?:\\[^\\/:*?""<>|\x00-\x1f]*)*", 
                                                                               System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                
                foreach (System.Text.RegularExpressions.Match match in driveMatches)
                {
                    // Only matches that exist as directories are kept. Malformed or stale
                    // fragments from the binary data are dropped here.
                    string potentialPath = match.Value.Trim('\0');
                    if (!string.IsNullOrEmpty(potentialPath) && Directory.Exists(potentialPath))
                    {
                        paths.Add(potentialPath);
                        Log.Info($"Parsed SyncTargets path: {potentialPath}");
                    }
                }

                // If we didn't find paths directly, try parsing as UTF-8
                if (paths.Count == 0)
                {
                    string utf8String = System.Text.Encoding.UTF8.GetString(syncTargets);
                    var utf8Matches = System.Text.RegularExpressions.Regex.Matches(utf8String, @"[A-Z]:\\[^\\/:*?""<>|\x00-\x1f]*(?:\\[^\\/:*?""<>|\x00-\x1f]*)*", 
                                                                                  System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    
                    foreach (System.Text.RegularExpressions.Match match in utf8Matches)
                    {
                        string potentialPath = match.Value.Trim('\0');
                        if (!string.IsNullOrEmpty(potentialPath) && Directory.Exists(potentialPath))
                        {
                            paths.Add(potentialPath);
                            Log.Info($"Parsed SyncTargets path (UTF-8): {potentialPath}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Error parsing SyncTargets data: {ex.Message}");
            }

            return paths;
        }

        private static List<string> GetCommonGoogleDrivePaths()
        {
            var paths = new List<string>();

            try
            {
                Log.Info("Checking common Google Drive installation locations");

                // Common Google Drive paths that might not be in registry
                var commonPaths = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GoogleDrive"),
                    @"C:\",
                    @"G:\", // Common Google Drive mapped drive letter
                    @"H:\", // Common Google Drive mapped drive letter
                    @"I:\", // Common Google Drive mapped drive letter
                    @"J:\", // Common Google Drive mapped drive letter
                    @"K:\", // Common Google Drive mapped drive letter
                    @"L:\", // Common Google Drive mapped drive letter
                    @"M:\", // Common Google Drive mapped drive letter
                    @"N:\", // Common Google Drive mapped drive letter
                    @"O:\", // Common Google Drive mapped drive letter
                    @"P:\", // Common Google Drive mapped drive letter
                    @"Q:\", // Common Google Drive mapped drive letter
                    @"R:\", // Common Google Drive mapped drive letter
                    @"S:\", // Common Google Drive mapped drive letter
                    @"T:\", // Common Google Drive mapped drive letter
                    @"U:\", // Common Google Drive mapped drive letter
                    @"V:\", // Common Google Drive mapped drive letter
                    @"W:\", // Common Google Drive mapped drive letter
                    @"X:\", // Common Google Drive mapped drive letter
                    @"Y:\", // Common Google Drive mapped drive letter
                    @"Z:\"  // Common Google Drive mapped drive letter
                };

                foreach (var commonPath in commonPaths)
                {
                    if (Directory.Exists(commonPath))
                    {
                        // For drive letters, check if they are Google Drive mapped drives
                        if (commonPath.Length == 3 && commonPath.EndsWith(":\\"))
                        {
                            try
                            {
                                // A DriveInfo is built per candidate letter. The catch keeps one
                                // faulty drive from ending the scan of the remaining letters.
                                var drive = new DriveInfo(commonPath);
                                if (drive.IsReady && IsGoogleDriveVolumeLabel(drive.VolumeLabel))
                                {
                                    paths.Add(commonPath);
                                    Log.Info($"Found Google Drive at mapped drive: {commonPath} (Label: {drive.VolumeLabel})");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning($"Error checking drive {commonPath}: {ex.Message}");
                            }
                        }
                        else
                        {
                            // For other paths, just add them if they exist
                            paths.Add(commonPath);
                            Log.Info($"Found Google Drive at common location: {commonPath}");
                        }
                    }
                }

                Log.Info($"Common location detection found {paths.Count} paths");
                return paths;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error during common location Google Drive path detection");
                return paths;
            }
        }

        private static List<string> GetGoogleDrivePathsFromEnvironment()
        {
            var paths = new List<string>();

            try
            {
                Log.Info("Checking environment variables for Google Drive paths");

                // Check common environment variables
                var envVars = new[]
                {
                    "GOOGLE_DRIVE_PATH",
                    "GDRIVE_PATH",
                    "GOOGLEDRIVE_PATH"
                };

                foreach (var envVar in envVars)
                {
                    // This reads the current process environment. Unset or empty variables and
                    // values naming missing directories are ignored.
                    string envPath = Environment.GetEnvironmentVariable(envVar);
                    if (!string.IsNullOrEmpty(envPath) && Directory.Exists(envPath))
                    {
                        paths.Add(envPath);
                        Log.Info($"Found Google Drive path from environment variable {envVar}: {envPath}");
                    }
                }

                Log.Info($"Environment variable detection found {paths.Count} paths");
                return paths;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error during environment variable Google Drive path detection");
                return paths;
            }
        }

        #endregion
    }
}
