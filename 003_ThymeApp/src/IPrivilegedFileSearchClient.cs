/*
 * Declares how the app asks a privileged helper for file search data: whole-volume or Google Drive
 * root enumerations, returned as single records or as chunks, plus service status, live change
 * subscriptions and journal replay from a checkpoint. Each enumeration and subscription takes a
 * status or delta callback, a cancellation token and optional paths to ignore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Thyme.FileSearch.Contracts;

namespace ThymeApp
{
    public interface IPrivilegedFileSearchClient
    {
        /// <summary>
        /// Takes the same removable-drive flag as the volume enumerations, so a drive can be tested
        /// before it is enumerated.
        /// </summary>
        bool CanEnumerate(DriveInfo drive, bool includeRemovableDrives);
        /// <summary>
        /// Status reports arrive through the callback, separate from the returned records.
        /// </summary>
        IEnumerable<FileSearchRecord> EnumerateVolume(
            DriveInfo drive,
            bool includeRemovableDrives,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null);
        /// <summary>
        /// Takes the same inputs as EnumerateVolume, but returns results grouped into chunks.
        /// </summary>
        IEnumerable<FileSearchRecordChunk> EnumerateVolumeChunks(
            DriveInfo drive,
            bool includeRemovableDrives,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null);
        IEnumerable<FileSearchRecord> EnumerateGoogleDriveRoot(
            string rootPath,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null);
        IEnumerable<FileSearchRecordChunk> EnumerateGoogleDriveRootChunks(
            string rootPath,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null);
        /// <summary>
        /// The bool tells whether a status was written to status.
        /// </summary>
        bool TryGetStatus(out ServiceStatusDto status);
        /// <summary>
        /// lastUsn is the journal position the subscription starts from.
        /// </summary>
        bool TrySubscribeUsnDeltas(
            DriveInfo drive,
            long lastUsn,
            Action<JournalDeltaDto> deltaCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null);
        /// <summary>
        /// Takes several root paths and a source in place of a drive and a USN.
        /// </summary>
        bool TrySubscribePathDeltas(
            IEnumerable<string> rootPaths,
            FileSearchSource source,
            Action<JournalDeltaDto> deltaCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null);
        /// <summary>
        /// Replays the volume's change journal from the checkpoint, passing each change to apply.
        /// On success next holds the position to resume from; on failure reason holds the helper's
        /// error code (a "journal_" code means the checkpoint can no longer be used).
        /// </summary>
        bool TryReadJournalChanges(
            DriveInfo drive,
            bool includeRemovable,
            FileSearchJournalCheckpoint checkpoint,
            Action<JournalDeltaDto> apply,
            CancellationToken token,
            IEnumerable<string> ignoredPaths,
            out FileSearchJournalCheckpoint next,
            out string reason);
    }
}
