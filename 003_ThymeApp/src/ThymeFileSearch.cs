/*
 * Declares the enums that classify search items, sources, capabilities, sorting, query operators
 * and query intent, plus the provider contract for searching, reporting status and requesting a
 * rebuild.
 */
using System.Collections.Generic;

namespace ThymeApp
{
    /// <summary>
    /// The client converts this enum to and from integers when talking to the helper, so member
    /// order is part of the message format.
    /// </summary>
    public enum FileSearchSource
    {
        LocalFixed,
        LocalRemovable,
        DriveLocalMirror,
        DriveCloudOnly
    }

    public enum FileSearchCapability
    {
        Unavailable,
        DirectoryWalkOnly,
        FileSystemWatcher,
        NtfsJournal,
        GoogleDriveMetadata
    }

    /// <summary>
    /// Cast from the DTO's integer ItemType in ToRecord, so member order matters here as well.
    /// </summary>
    public enum FileSearchItemType
    {
        File,
        Folder,
        Volume
    }

    public enum FileSearchSortMode
    {
        ByName,
        ByExtension,
        BySize,
        ByLastModifiedDate
    }

    public enum FileSearchBooleanOperator
    {
        And,
        Or,
        Not
    }

    public enum FileSearchTermKind
    {
        Text,
        Phrase,
        Wildcard,
        Regex,
        Field
    }

    public enum FileSearchIntent
    {
        General,
        ShortPrefix,
        ExtensionOnly,
        PathFragment,
        FolderOnly,
        DriveRoot
    }

    public interface IFileSearchProvider
    {
        IList<FileSearchResult> Search(FileSearchQuery query);
        FileSearchStatus GetStatus();
        void RequestRebuild(bool includeRemovableDrives, bool includeDriveMetadata, IEnumerable<string> ignoredPaths = null);
    }
}
