/*
 * Builds search-index records for local files and folders found during privileged scans. Each
 * record is filled from the item's name and file-system metadata and tagged with an item type, a
 * source code and a volume or scope identifier. The short overload works out the source and scope
 * from the drive and hands off to the full overload. Record IDs come from one shared helper, so an
 * ID made later by CreateRecordId matches the ID stored on the record.
 */
using System;
using System.IO;
using Thyme.FileSearch.Contracts;

namespace Thyme.FileSearch.Service
{
    /// <summary>
    /// Creates local file and folder index records for privileged local scans.
    /// </summary>
    internal static class PrivilegedRecordFactory
    {
        /// <summary>
        /// Numeric codes written into ItemType and Source; readers of the index must use the same
        /// values.
        /// </summary>
        private const int FileItemType = 0;
        private const int FolderItemType = 1;
        private const int LocalFixedSource = 0;
        private const int LocalRemovableSource = 1;
        public const int DriveLocalMirrorSource = 2;

        /// <summary>
        /// Creates one index record from a discovered local file or folder path.
        /// </summary>
        public static FileSearchRecordDto CreateRecord(string path, bool isFolder, DriveInfo drive)
        {
            // Removable drives get source 1 and every other drive type gets source 0, so a network
            // or CD drive is labeled as fixed here.
            var source = drive.DriveType == DriveType.Removable ? LocalRemovableSource : LocalFixedSource;
            var volumeId = drive.Name;
            return CreateRecord(path, isFolder, drive, source, volumeId);
        }

        /// <summary>
        /// Creates one index record with an explicit local provider source and scope identifier.
        /// </summary>
        public static FileSearchRecordDto CreateRecord(string path, bool isFolder, DriveInfo drive, int source, string scopeId)
        {
            try
            {
                // Only one of info or dir is created, chosen by isFolder, and every later read
                // uses that same flag so the null one is never touched.
                var info = isFolder ? (FileInfo)null : new FileInfo(path);
                var dir = isFolder ? new DirectoryInfo(path) : null;
                var displayName = FileSearchMetadataUtilities.GetDisplayName(path);
                var tokens = FileSearchMetadataUtilities.Tokenize(displayName);
                var modifiedUtc = isFolder ? dir.LastWriteTimeUtc : info.LastWriteTimeUtc;
                var createdUtc = isFolder ? dir.CreationTimeUtc : info.CreationTimeUtc;

                return new FileSearchRecordDto
                {
                    Id = FileSearchMetadataUtilities.CreateStableLocalId(path),
                    FullPath = path,
                    DisplayName = displayName,
                    ParentPath = null,
                    Extension = isFolder ? string.Empty : Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
                    NormalizedName = FileSearchMetadataUtilities.NormalizeForSearch(displayName),
                    NormalizedPath = null,
                    Tokens = string.Join("|", tokens),
                    ItemType = isFolder ? FolderItemType : FileItemType,
                    Source = source,
                    IsAvailable = true,
                    SizeBytes = isFolder ? 0 : info.Length,
                    ModifiedUtc = modifiedUtc,
                    CreatedUtc = createdUtc,
                    VolumeOrAccountId = string.IsNullOrEmpty(scopeId) ? drive.Name : scopeId,
                    DriveResourceId = null
                };
            }
            catch
            {
                // Any failure, such as an invalid path, denied access or a file missing when its
                // length is read, returns null instead of throwing, so callers must skip null
                // records.
                return null;
            }
        }

        /// <summary>
        /// Produces the stable record identifier for a local item.
        /// </summary>
        public static string CreateRecordId(string path)
        {
            return FileSearchMetadataUtilities.CreateStableLocalId(path);
        }
    }
}
