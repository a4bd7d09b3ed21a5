using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Thyme.FileSearch.Service
{
    /// <summary>
    /// Validates drive geometry and capability before starting a privileged filesystem scan.
    /// </summary>
    public static class ServiceVolumeValidator
    {
        /// <summary>
        /// Accepts only a bare letter and colon with an optional single trailing backslash, for
        /// example "C:" or "d:\"; UNC paths, subfolders and mount points fail.
        /// </summary>
        private static readonly Regex DriveRootRegex = new Regex(@"^[A-Za-z]:\\?$", RegexOptions.Compiled);

        /// <summary>
        /// Attempts to resolve and validate an NTFS drive for indexing.
        /// </summary>
        /// <param name="volumeRoot">The drive root path (for example, <c>C:\</c>).</param>
        /// <param name="includeRemovable">
        /// <see langword="true"/> to accept removable drives; <see langword="false"/> for fixed disks only.
        /// </param>
        /// <param name="drive">On success, the validated <see cref="DriveInfo"/> instance.</param>
        /// <param name="error">On failure, a human-readable reason explaining why validation failed.</param>
        /// <returns><see langword="true"/> when the drive is ready, NTFS, and matches the allowed drive type; otherwise <see langword="false"/>.</returns>
        public static bool TryGetNtfsDrive(string volumeRoot, bool includeRemovable, out DriveInfo drive, out string error)
        {
            drive = null;
            error = null;

            if (string.IsNullOrWhiteSpace(volumeRoot) || !DriveRootRegex.IsMatch(volumeRoot.Trim()))
            {
                error = "Only drive roots such as C:\\ are accepted.";
                return false;
            }

            // Trimmed again because the match above tested the trimmed value, not volumeRoot
            // itself.
            var driveLetter = volumeRoot.Trim();
            if (!driveLetter.EndsWith("\\", StringComparison.Ordinal))
            {
                // "C:" is widened to "C:\" so DriveInfo always gets a root path.
                driveLetter += "\\";
            }

            try
            {
                // Readiness is checked before type and format because DriveFormat throws on a
                // drive that is not ready.
                drive = new DriveInfo(driveLetter);
                if (!drive.IsReady)
                {
                    error = "Drive is not ready.";
                    return false;
                }

                // Fixed disks are always allowed; removable ones only when includeRemovable is
                // set, and network, optical and RAM drives never.
                var allowed = drive.DriveType == DriveType.Fixed || (includeRemovable && drive.DriveType == DriveType.Removable);
                if (!allowed)
                {
                    error = "Drive type is not enabled for privileged indexing.";
                    return false;
                }

                if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    error = "Drive is not NTFS.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // drive may still hold a non-null instance here, so callers should rely on the
                // return value, not on drive.
                error = ex.Message;
                return false;
            }
        }
    }
}
