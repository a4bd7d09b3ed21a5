/*
 * Builds search-index records for a local file or folder from the live file system. The short
 * overload picks the source code from the drive type and uses the drive name as the scope, then
 * hands off to the full overload. The full overload reads times and size through FileInfo or
 * DirectoryInfo and fills a FileSearchRecordDto with a normalized name, pipe-joined tokens and a
 * lowercase extension without its dot. Any exception becomes null. CreateRecordId gives the same
 * id a record for that path carries, so a delete for a vanished path matches the record built
 * earlier.
 */
using Thyme.FileSearch.Contracts;

namespace Thyme.FileSearch.Service;

internal static class PrivilegedRecordFactory
{
    private const int FileItemType = 0;
    private const int FolderItemType = 1;
    private const int LocalFixedSource = 0;
    private const int LocalRemovableSource = 1;

    public const int DriveLocalMirrorSource = 2;

    public static FileSearchRecordDto? CreateRecord(string path, bool isFolder, DriveInfo drive)
    {
        // Every drive type other than Removable maps to the fixed source, not only Fixed drives.
        var source = drive.DriveType == DriveType.Removable ? LocalRemovableSource : LocalFixedSource;
        var scopeId = drive.Name;
        return CreateRecord(path, isFolder, drive, source, scopeId);
    }

    public static FileSearchRecordDto? CreateRecord(string path, bool isFolder, DriveInfo drive, int source, string scopeId)
    {
        try
        {
            var file = isFolder ? null : new FileInfo(path);
            var folder = isFolder ? new DirectoryInfo(path) : null;
            var displayName = FileSearchMetadataUtilities.GetDisplayName(path);
            var tokens = FileSearchMetadataUtilities.Tokenize(displayName);
            var modifiedUtc = isFolder ? folder!.LastWriteTimeUtc : file!.LastWriteTimeUtc;
            var createdUtc = isFolder ? folder!.CreationTimeUtc : file!.CreationTimeUtc;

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
                SizeBytes = isFolder ? 0 : file!.Length,
                ModifiedUtc = modifiedUtc,
                CreatedUtc = createdUtc,
                VolumeOrAccountId = string.IsNullOrEmpty(scopeId) ? drive.Name : scopeId,
                DriveResourceId = null
            };
        }
        catch
        {
            // ToDeltas treats null as no record, for example when the item vanished or access was
            // denied between its existence check and this read.
            return null;
        }
    }

    public static string CreateRecordId(string path) => FileSearchMetadataUtilities.CreateStableLocalId(path);
}
