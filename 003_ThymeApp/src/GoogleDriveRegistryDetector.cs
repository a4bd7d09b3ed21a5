using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ThymeApp
{
    /// <summary>
    /// Enhanced registry-based Google Drive path detection with robust SyncTargets parsing
    /// Implements comprehensive parsing algorithms to reliably extract paths from binary registry data
    /// </summary>
    internal static class GoogleDriveRegistryDetector
    {
        /// <summary>
        /// Extracts Google Drive paths from registry entries with robust parsing algorithms
        /// </summary>
        /// <returns>List of validated Google Drive paths found in registry</returns>
        public static List<string> GetGoogleDrivePathsFromRegistry()
        {
            // Results can hold the same folder more than once, because several registry values and
            // sources may name it; only the SyncTargets path list is deduplicated. Callers that
            // need unique paths must dedupe for themselves.
            var paths = new List<string>();

            // Any failure in one source abandons the sources after it, but the paths already
            // gathered are still returned, so a partial list is possible.
            try
            {
                Log.Info("Starting registry-based Google Drive path detection");

                // Google Drive for desktop (DriveFS) keeps one subkey per account
                using (var driveFsKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\DriveFS"))
                {
                    if (driveFsKey != null)
                    {
                        Log.Info("Found DriveFS registry key");

                        foreach (var accountKeyName in driveFsKey.GetSubKeyNames())
                        {
                            using (var accountKey = driveFsKey.OpenSubKey(accountKeyName))
                            {
                                if (accountKey != null)
                                {
                                    // Every value name is tried, so one account key can add the
                                    // same folder twice when two of its values hold the same path.
                                    var valueNames = new[] { "MountPoint", "Path", "RootPath", "LocalPath" };
                                    foreach (var valueName in valueNames)
                                    {
                                        var value = accountKey.GetValue(valueName) as string;
                                        // Only folders that exist right now are kept, so a drive
                                        // that is configured but not mounted adds nothing.
                                        if (!string.IsNullOrEmpty(value) && Directory.Exists(value))
                                        {
                                            paths.Add(value);
                                            Log.Info($"Found DriveFS mount point in registry: {value} (from {valueName})");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Legacy Google Drive (Backup and Sync)
                using (var legacyKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\Drive"))
                {
                    if (legacyKey != null)
                    {
                        Log.Info("Found legacy Google Drive registry key");

                        var valueNames = new[] { "SyncRootFolder", "Path", "InstallPath", "DataPath" };
                        foreach (var valueName in valueNames)
                        {
                            var value = legacyKey.GetValue(valueName) as string;
                            if (!string.IsNullOrEmpty(value) && Directory.Exists(value))
                            {
                                paths.Add(value);
                                Log.Info($"Found legacy Google Drive path in registry: {value} (from {valueName})");
                            }
                        }
                    }
                }

                // Google Drive File Stream mounts a virtual drive letter
                using (var fileStreamKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\Drive File Stream"))
                {
                    if (fileStreamKey != null)
                    {
                        Log.Info("Found Google Drive File Stream registry key");

                        // InstallPath only gates the drive-letter probe; its own value is never
                        // added as a result.
                        if (!string.IsNullOrEmpty(fileStreamKey.GetValue("InstallPath") as string))
                        {
                            // Only these five letters are probed. A File Stream drive mounted on
                            // any other letter is not found here, though
                            // SearchForGoogleDriveFolders may still find it by its volume label.
                            var driveLetters = new[] { "G:", "H:", "I:", "J:", "K:" };
                            foreach (var driveLetter in driveLetters)
                            {
                                if (Directory.Exists(driveLetter + "\\"))
                                {
                                    // DriveInfo can throw for a letter that exists but is not
                                    // ready or not readable; each letter is guarded on its own so
                                    // one bad drive does not stop the loop.
                                    try
                                    {
                                        var driveInfo = new DriveInfo(driveLetter);
                                        // The label test is case-sensitive and needs both "Google"
                                        // and "Drive".
                                        if (driveInfo.IsReady && driveInfo.VolumeLabel != null &&
                                            (driveInfo.VolumeLabel.Contains("Google") && driveInfo.VolumeLabel.Contains("Drive")))
                                        {
                                            paths.Add(driveLetter + "\\");
                                            Log.Info($"Found File Stream drive: {driveLetter}\\ (Label: {driveInfo.VolumeLabel})");
                                        }
                                    }
                                    catch
                                    {
                                        // Drive not accessible, skip it
                                    }
                                }
                            }
                        }
                    }
                }

                // SyncTargets holds mount point information as binary data
                using (var shareKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\DriveFS\Share"))
                {
                    if (shareKey != null)
                    {
                        var syncTargets = shareKey.GetValue("SyncTargets") as byte[];
                        if (syncTargets != null)
                        {
                            Log.Info("Found SyncTargets data, parsing...");

                            try
                            {
                                // The parser returns every candidate it decoded; only those that
                                // exist on disk at this moment are kept.
                                foreach (var syncPath in ParseSyncTargetsDataAdvanced(syncTargets))
                                {
                                    if (!string.IsNullOrEmpty(syncPath) && Directory.Exists(syncPath))
                                    {
                                        paths.Add(syncPath);
                                        Log.Info($"Found path from SyncTargets: {syncPath}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex, "Error parsing SyncTargets data");
                            }
                        }
                    }
                }

                Log.Info($"Registry detection completed. Found {paths.Count} paths.");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in enhanced registry-based Google Drive path detection");
            }

            return paths;
        }

        /// <summary>
        /// Extracts Google Drive paths from common installation locations that don't use registry
        /// Dynamically searches for ALL Google accounts on C: and D: drives
        /// </summary>
        /// <returns>List of paths found in common locations</returns>
        public static List<string> GetGoogleDrivePathsFromCommonLocations()
        {
            var paths = new List<string>();

            try
            {
                Log.Info("Starting common locations Google Drive path detection");

                // If a special folder cannot be resolved, GetFolderPath returns an empty string
                // and Path.Combine then yields relative paths, which Directory.Exists checks
                // against the current directory.
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // Direct folder patterns
                var commonPaths = new[]
                {
                    Path.Combine(userProfile, "Google Drive"),
                    Path.Combine(userProfile, "GoogleDrive"),
                    Path.Combine(userProfile, "My Drive"),
                    Path.Combine(userProfile, "Drive")
                };

                // Installation-related folders (indicates presence)
                var installationPaths = new[]
                {
                    Path.Combine(localAppData, "Google", "DriveFS"),
                    Path.Combine(localAppData, "Google", "Drive"),
                    Path.Combine(localAppData, "Google", "Drive File Stream"),
                    Path.Combine(localAppData, "Google", "Backup and Sync"),
                    Path.Combine(applicationData, "Google", "Drive"),

                    // Alternative installation patterns
                    Path.Combine(userProfile, ".drive")
                };

                // First, check static paths
                foreach (var commonPath in commonPaths.Concat(installationPaths))
                {
                    // Installation folders are added only when IsLikelyGoogleDrivePath accepts
                    // them, so the data folders of the sync client are not reported as drive roots
                    // unless that check allows it.
                    if (Directory.Exists(commonPath))
                    {
                        // Validate it's likely Google Drive before adding
                        if (IsLikelyGoogleDrivePath(commonPath))
                        {
                            paths.Add(commonPath);
                            Log.Info($"Found Google Drive path in common location: {commonPath}");

                            // Also check for "My Drive" subfolder as potential root
                            var myDriveFolder = Path.Combine(commonPath, "My Drive");
                            if (Directory.Exists(myDriveFolder))
                            {
                                paths.Add(myDriveFolder);
                                Log.Info($"Found 'My Drive' subfolder: {myDriveFolder}");
                            }
                        }
                        else
                        {
                            Log.Info($"Skipping path that doesn't appear to be Google Drive: {commonPath}");
                        }
                    }
                }

                // Dynamically search ALL Google accounts on C: and D: drives
                var drivesToSearch = new[] { @"C:\", @"D:\", userProfile };
                // The user profile is scanned here as well as in the fixed list above, so one
                // folder can be added twice.
                foreach (var drive in drivesToSearch)
                {
                    if (Directory.Exists(drive))
                    {
                        // GetDirectories on a drive root can throw, for example on access denied
                        // or a drive that is not ready; the catch skips that root and moves on to
                        // the next.
                        try
                        {
                            // Look for any folder containing "google" or "drive" in the name
                            var potentialGoogleFolders = Directory.GetDirectories(drive, "*", SearchOption.TopDirectoryOnly)
                                .Where(dir => {
                                    var dirName = Path.GetFileName(dir).ToLower();
                                    return (dirName.Contains("google") && dirName.Contains("drive")) ||
                                           dirName.Contains("gdrive") ||
                                           (dirName.Contains("drive") && IsLikelyGoogleDrivePath(dir));
                                })
                                .Take(10); // Limit to avoid excessive scanning

                            foreach (var googleFolder in potentialGoogleFolders)
                            {
                                // A folder matched only by name, such as "gdrive" or "google
                                // drive", must still pass this check before it is added.
                                if (IsLikelyGoogleDrivePath(googleFolder))
                                {
                                    paths.Add(googleFolder);
                                    Log.Info($"Found Google Drive path via dynamic detection: {googleFolder}");

                                    // Check for "My Drive" subfolder
                                    var myDriveFolder = Path.Combine(googleFolder, "My Drive");
                                    if (Directory.Exists(myDriveFolder))
                                    {
                                        paths.Add(myDriveFolder);
                                        Log.Info($"Found 'My Drive' subfolder in dynamic detection: {myDriveFolder}");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning($"Error during dynamic detection in {drive}: {ex.Message}");
                        }
                    }
                }

                Log.Info($"Common locations detection completed. Found {paths.Count} paths.");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in enhanced common locations Google Drive path detection");
            }

            return paths;
        }

        /// <summary>
        /// Advanced directory search for Google Drive on mapped drives or unusual locations
        /// </summary>
        /// <returns>List of potential Google Drive paths found through deep search</returns>
        public static List<string> SearchForGoogleDriveFolders()
        {
            var paths = new List<string>();

            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Check if it's likely a Google Drive mounted drive
                        if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                        {
                            // Case-sensitive label match, the same rule as the File Stream probe,
                            // so lowercase labels are missed.
                            if (drive.VolumeLabel != null && (
                                drive.VolumeLabel.Contains("Google") &&
                                drive.VolumeLabel.Contains("Drive")))
                            {
                                paths.Add(drive.RootDirectory.FullName);
                                Log.Info($"Found Google Drive mapped drive: {drive.RootDirectory.FullName} (Label: {drive.VolumeLabel})");

                                // Check for "My Drive" subfolder
                                var myDriveFolder = Path.Combine(drive.RootDirectory.FullName, "My Drive");
                                if (Directory.Exists(myDriveFolder))
                                {
                                    paths.Add(myDriveFolder);
                                    Log.Info($"Found 'My Drive' in mapped drive: {myDriveFolder}");
                                }
                            }

                            // Also check for Google Drive folders on this drive
                            var googleFolderNames = new[] { "Google Drive", "GoogleDrive", "My Drive" };
                            foreach (var folderName in googleFolderNames)
                            {
                                var googleFolder = Path.Combine(drive.RootDirectory.FullName, folderName);
                                if (Directory.Exists(googleFolder))
                                {
                                    paths.Add(googleFolder);
                                    Log.Info($"Found Google Drive folder by search: {googleFolder}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"Error checking drive {drive.Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error searching for Google Drive folders");
            }

            return paths;
        }

        /// <summary>
        /// Advanced parsing of SyncTargets binary data using multiple encoding attempts
        /// </summary>
        /// <param name="syncTargets">Raw binary data from registry</param>
        /// <returns>List of discovered paths</returns>
        private static List<string> ParseSyncTargetsDataAdvanced(byte[] syncTargets)
        {
            // Decoded text and raw bytes are both scanned, so the same path can arrive from
            // several routes; the Distinct below uses ordinal, case-sensitive comparison.
            var paths = new List<string>();

            try
            {
                Log.Info($"SyncTargets data length: {syncTargets.Length} bytes");

                // Try multiple text encodings to decode the binary data
                var encodingAttempts = new string[4];

                // Attempt 1: UTF-8
                try { encodingAttempts[0] = Encoding.UTF8.GetString(syncTargets); } catch { }

                // Attempt 2: Unicode (UTF-16)
                try { encodingAttempts[1] = Encoding.Unicode.GetString(syncTargets); } catch { }

                // Attempt 3: ASCII
                try { encodingAttempts[2] = Encoding.ASCII.GetString(syncTargets); } catch { }

                // Attempt 4: Default encoding
                try { encodingAttempts[3] = Encoding.Default.GetString(syncTargets); } catch { }

                for (int i = 0; i < encodingAttempts.Length; i++)
                {
                    var decodedString = encodingAttempts[i];
                    if (!string.IsNullOrEmpty(decodedString))
                    {
                        Log.Info($"Trying encoding attempt {i + 1}");
                        // Each decoded form goes through all three text strategies in turn; how
                        // the bytes are laid out is not known beforehand, so every result is kept.
                        var extractedPaths = ParseSyncTargetsData(decodedString);
                        paths.AddRange(extractedPaths);
                    }
                }

                // Attempt direct byte scanning for Windows paths
                var binaryPaths = ExtractPathsFromBinaryData(syncTargets);
                paths.AddRange(binaryPaths);

                // Remove duplicates and validate
                paths = paths.Distinct().ToList();

                Log.Info($"Advanced parsing found {paths.Count} unique paths from SyncTargets");
                return paths;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in advanced SyncTargets parsing");
                return paths;
            }
        }

        /// <summary>
        /// Extracts Windows paths directly from binary data by scanning for path patterns
        /// </summary>
        /// <param name="data">Binary data to scan</param>
        /// <returns>List of paths found in binary data</returns>
        private static List<string> ExtractPathsFromBinaryData(byte[] data)
        {
            var paths = new List<string>();

            try
            {
                // Scan for Windows path patterns in raw bytes
                for (int i = 0; i < data.Length - 3; i++)
                {
                    // Look for drive letter patterns: [A-Z]:\
                    if (data[i] >= 'A' && data[i] <= 'Z' &&
                        data[i + 1] == ':' &&
                        data[i + 2] == '\\')
                    {
                        // Found potential path start, extract until null terminator or invalid character
                        var pathBytes = new List<byte>();
                        int j = i;

                        // The run stops at the first byte outside the allowed set. A path holding
                        // other characters, such as non-ASCII names or parentheses, is cut short,
                        // and the shortened prefix may still be accepted.
                        while (j < data.Length && IsValidPathByte(data[j]))
                        {
                            pathBytes.Add(data[j]);
                            j++;
                        }

                        // For example, "C:\a" is 4 bytes and is kept, while a bare "C:\" is 3
                        // bytes and is dropped.
                        if (pathBytes.Count > 3) // At least X:\a
                        {
                            // Only bytes of the ASCII set from IsValidPathByte ever reach here, so
                            // the UTF-8 decode is one character per byte.
                            var pathString = Encoding.UTF8.GetString(pathBytes.ToArray());

                            // Clean and validate the path
                            if (IsValidWindowsPath(pathString))
                            {
                                paths.Add(pathString);
                                Log.Info($"Found binary path: {pathString}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error extracting paths from binary data");
            }

            return paths;
        }

        /// <summary>
        /// Checks if a byte represents a valid character for Windows file paths
        /// </summary>
        /// <param name="b">Byte to check</param>
        /// <returns>True if byte is valid for path characters</returns>
        private static bool IsValidPathByte(byte b)
        {
            // The byte is widened straight to a char, so only ASCII values can match; every byte
            // of 0x80 or above ends the path.
            char c = (char)b;
            return (c >= 'A' && c <= 'Z') ||
                   (c >= 'a' && c <= 'z') ||
                   (c >= '0' && c <= '9') ||
                   c == '\\' || c == ':' || c == ' ' || c == '.' || c == '-' || c == '_';
        }

        /// <summary>
        /// Enhanced parsing of Google Drive SyncTargets registry data
        /// SyncTargets contains mount point information in various possible formats
        /// </summary>
        /// <param name="syncTargetsStr">String representation of SyncTargets data</param>
        /// <returns>List of potential Google Drive paths extracted from the data</returns>
        private static List<string> ParseSyncTargetsData(string syncTargetsStr)
        {
            var paths = new List<string>();

            try
            {
                if (string.IsNullOrEmpty(syncTargetsStr))
                {
                    Log.Warning("SyncTargets data is empty");
                    return paths;
                }

                // Log a sample of the data for debugging (truncate if too long)
                var sampleData = syncTargetsStr.Length > 200 ?
                    syncTargetsStr.Substring(0, 200) + "..." :
                    syncTargetsStr;
                Log.Info($"SyncTargets sample content: {sampleData}");

                // Parse using multiple strategies
                paths.AddRange(ParseSyncTargetsAsJson(syncTargetsStr));
                paths.AddRange(ParseSyncTargetsWithRegex(syncTargetsStr));
                paths.AddRange(ParseSyncTargetsLineByLine(syncTargetsStr));

                // Remove duplicates and validate
                var validPaths = paths
                    .Select(NormalizePath)
                    .Where(p => !string.IsNullOrEmpty(p) && IsValidWindowsPath(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Log.Info($"Parsed {validPaths.Count} unique paths from SyncTargets");
                return validPaths;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in ParseSyncTargetsData");
                // If an exception occurs, the raw list is returned without normalization or
                // deduplication.
                return paths;
            }
        }

        /// <summary>
        /// Parses SyncTargets as potential JSON or structured data format
        /// </summary>
        /// <param name="data">Raw SyncTargets data</param>
        /// <returns>Extracted paths from structured parsing</returns>
        private static List<string> ParseSyncTargetsAsJson(string data)
        {
            var paths = new List<string>();

            try
            {
                // Look for common JSON-like patterns that might contain paths
                var jsonPatterns = new[]
                {
                    @"""path""\s*:\s*""([^""]+)""",
                    @"""local_path""\s*:\s*""([^""]+)""",
                    @"""mount_point""\s*:\s*""([^""]+)""",
                    @"""root""\s*:\s*""([^""]+)""",
                    @"""folder""\s*:\s*""([^""]+)"""
                };

                foreach (var pattern in jsonPatterns)
                {
                    try
                    {
                        var matches = Regex.Matches(data, pattern, RegexOptions.IgnoreCase);
                        foreach (Match match in matches)
                        {
                            if (match.Groups.Count > 1)
                            {
                                var extractedPath = match.Groups[1].Value;

                                // Clean up escaped characters that might be in JSON
                                extractedPath = extractedPath.Replace("\\\\", "\\");
                                // Forward slashes become backslashes, so a value such as C:/G
                                // becomes C:\G before validation.
                                extractedPath = extractedPath.Replace("/", "\\");

                                if (IsValidWindowsPath(extractedPath))
                                {
                                    paths.Add(extractedPath);
                                    Log.Info($"Found JSON path: {extractedPath}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"Error with JSON pattern {pattern}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error parsing SyncTargets as JSON");
            }

            return paths;
        }

        /// <summary>
        /// Parses SyncTargets using regular expressions to find Windows paths
        /// </summary>
        /// <param name="data">Raw SyncTargets data</param>
        /// <returns>Extracted paths from regex parsing</returns>
        private static List<string> ParseSyncTargetsWithRegex(string data)
        {
            var paths = new List<string>();

            try
            {
                // Multiple regex patterns for different path formats
                var pathPatterns = new[]
                {
                    // Standard Windows paths with drive letters
                    @"[A-Z]:\\[^\\""<>|?*\r\n\0]{2,}(?:\\[^\\""<>|?*\r\n\0]+)*",
                    
                    // UNC paths with server names
                    @"\\\\[^\\""<>|?*\r\n\0]+\\[^\\""<>|?*\r\n\0]+(?:\\[^\\""<>|?*\r\n\0]+)*"
                };

                foreach (var pattern in pathPatterns)
                {
                    try
                    {
                        // IgnoreCase lets the [A-Z] drive class also match lowercase letters.
                        var matches = Regex.Matches(data, pattern, RegexOptions.IgnoreCase);

                        foreach (Match match in matches)
                        {
                            string extractedPath = match.Value;

                            if (IsValidWindowsPath(extractedPath))
                            {
                                paths.Add(extractedPath);
                                Log.Info($"Found regex path: {extractedPath}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"Error with regex pattern {pattern}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error parsing SyncTargets with regex");
            }

            return paths;
        }

        /// <summary>
        /// Parses SyncTargets line by line, looking for path-like entries
        /// </summary>
        /// <param name="data">Raw SyncTargets data</param>
        /// <returns>Extracted paths from line-by-line parsing</returns>
        private static List<string> ParseSyncTargetsLineByLine(string data)
        {
            var paths = new List<string>();

            try
            {
                // Split by common delimiters and examine each piece
                var delimiters = new[] { '\n', '\r', '\0', ';', '|' };
                // Whole pieces are tested, so a path with leading or trailing text in the same
                // piece is rejected here and left to the regex strategy.
                var lines = data.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();

                    // Check if this line contains a valid Windows path
                    if (IsValidWindowsPath(trimmedLine))
                    {
                        paths.Add(trimmedLine);
                        Log.Info($"Found line path: {trimmedLine}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error parsing SyncTargets line by line");
            }

            return paths;
        }

        /// <summary>
        /// Validates if a string represents a valid Windows path format
        /// Enhanced to be less restrictive for Google Drive paths
        /// </summary>
        /// <param name="path">Path to validate</param>
        /// <returns>True if path appears to be a valid Windows path</returns>
        private static bool IsValidWindowsPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                // Check minimum length and basic structure
                if (path.Length < 3)
                    return false;

                // Must have drive letter followed by colon and backslash (or at least colon)
                bool hasDriveLetterPattern = (path.Length >= 3 &&
                                            char.IsLetter(path[0]) &&
                                            path[1] == ':' &&
                                            (path[2] == '\\' || path[2] == '/'));

                // Allow UNC paths for network drives
                bool isUncPath = (path.Length >= 5 &&
                                 path.StartsWith("\\\\") &&
                                 path.IndexOf('\\', 2) > 2);

                if (!hasDriveLetterPattern && !isUncPath)
                    return false;

                // Check for invalid characters that would break file system operations
                var invalidChars = Path.GetInvalidPathChars();
                // GetInvalidPathChars does not include "*" or "?", so wildcards pass this check.
                if (path.IndexOfAny(invalidChars) >= 0)
                    return false;

                // Check for suspicious patterns that indicate corrupted data
                if (path.Contains("..\\") || path.Contains("./") || path.Contains("\\\\\\") || path.Contains("///"))
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Normalizes a path by handling common formatting issues
        /// </summary>
        /// <param name="path">Path to normalize</param>
        /// <returns>Normalized path</returns>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            try
            {
                // Convert forward slashes to backslashes for Windows
                path = path.Replace("/", "\\");

                // Remove duplicate backslashes
                while (path.Contains("\\\\"))
                {
                    path = path.Replace("\\\\", "\\");
                }

                // Remove trailing slashes (except for root drives)
                if (path.Length > 3 && path.EndsWith("\\"))
                {
                    path = path.TrimEnd('\\');
                }

                return path;
            }
            catch (Exception)
            {
                return path;
            }
        }

        /// <summary>
        /// Determines if a path is likely to be a Google Drive folder
        /// Uses multiple indicators for validation with comprehensive pattern matching
        /// </summary>
        /// <param name="path">Path to check</param>
        /// <returns>True if path is likely Google Drive</returns>
        private static bool IsLikelyGoogleDrivePath(string path)
        {
            return GoogleDrivePathUtils.IsLikelyGoogleDrivePath(path);
        }
    }
}
