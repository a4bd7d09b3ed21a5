/*
 * Accepts a volume only when it is a bare drive-letter root whose drive is ready, fixed or (when
 * allowed) removable, and formatted NTFS. The first failing check returns false with a message.
 */
using System.Text.RegularExpressions;

namespace Thyme.FileSearch.Service;

public static class ServiceVolumeValidator
{
    private static readonly Regex DriveRootRegex = new(@"^[A-Za-z]:\\?$", RegexOptions.Compiled);

    public static bool TryGetNtfsDrive(string volumeRoot, bool includeRemovable, out DriveInfo? drive, out string? error)
    {
        drive = null;
        error = null;

        // After trimming, only a letter and colon with an optional backslash pass, so C: and c:\
        // are accepted while C:\Users or a UNC path are not.
        if (string.IsNullOrWhiteSpace(volumeRoot) || !DriveRootRegex.IsMatch(volumeRoot.Trim()))
        {
            error = "Only drive roots such as C:\\ are accepted.";
            return false;
        }

        var normalized = volumeRoot.Trim();
        if (!normalized.EndsWith("\\", StringComparison.Ordinal))
        {
            normalized += "\\";
        }

        try
        {
            // From here a failure can return false with drive still set; any exception, such as
            // one from reading DriveFormat, becomes the error message.
            drive = new DriveInfo(normalized);
            if (!drive.IsReady)
            {
                error = "Drive is not ready.";
                return false;
            }

            var allowed = drive.DriveType == DriveType.Fixed
                || (includeRemovable && drive.DriveType == DriveType.Removable);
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
            error = ex.Message;
            return false;
        }
    }
}
