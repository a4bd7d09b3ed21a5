/*
 * Indexes local Google Drive mirror folders: each root from GoogleDrivePathManager that exists on
 * disk is walked depth-first, every folder and file becomes a record through
 * LocalVolumeIndexer.CreateRecord tagged DriveLocalMirror, and one batch is yielded per root.
 * Enumerate flattens those batches. Progress and a no-roots notice go through the optional status
 * callback, and since EnumerateRoots is an iterator nothing is scanned until it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ThymeApp
{
    public class GoogleDriveLocalIndexer
    {
        private readonly Action<FileSearchSourceStatus> statusCallback;

        public GoogleDriveLocalIndexer(Action<FileSearchSourceStatus> statusCallback)
        {
            this.statusCallback = statusCallback;
        }

        public IList<FileSearchRecord> Enumerate(CancellationToken token)
        {
            var result = new List<FileSearchRecord>();
            // Draining the iterator runs the whole scan synchronously; on cancellation only the
            // batches finished so far are returned.
            foreach (FileSearchRecordBatch batch in EnumerateRoots(token))
            {
                result.AddRange(batch.Records);
            }

            return result;
        }

        public IEnumerable<FileSearchRecordBatch> EnumerateRoots(CancellationToken token)
        {
            // One list is reused and cleared per root; each yielded batch gets its own copy, so
            // clearing never empties a batch already handed out.
            var records = new List<FileSearchRecord>();
            List<string> roots = GoogleDrivePathManager.GetAllGoogleDrivePaths();
            bool scannedAnyRoot = false;

            foreach (string root in roots)
            {
                if (token.IsCancellationRequested)
                    yield break;

                if (!Directory.Exists(root))
                    continue;

                scannedAnyRoot = true;
                records.Clear();
                // The root's volume info is passed to CreateRecord for every record under this
                // root.
                var drive = new DriveInfo(Path.GetPathRoot(root));
                var stack = new Stack<string>();
                stack.Push(root);

                while (stack.Count > 0)
                {
                    // Cancelling ends the iterator without yielding a batch for the root in
                    // progress, so its partial records are discarded.
                    if (token.IsCancellationRequested)
                        yield break;

                    string current = stack.Pop();
                    FileSearchRecord directoryRecord = LocalVolumeIndexer.CreateRecord(current, true, drive);
                    if (directoryRecord != null)
                    {
                        directoryRecord.Source = FileSearchSource.DriveLocalMirror;
                        directoryRecord.VolumeOrAccountId = root;
                        records.Add(directoryRecord);
                    }

                    // Pushing subfolders instead of recursing keeps deep trees off the call stack;
                    // they are visited in reverse enumeration order.
                    foreach (string directory in SafeDirectories(current))
                        stack.Push(directory);

                    foreach (string file in SafeFiles(current))
                    {
                        FileSearchRecord fileRecord = LocalVolumeIndexer.CreateRecord(file, false, drive);
                        if (fileRecord != null)
                        {
                            fileRecord.Source = FileSearchSource.DriveLocalMirror;
                            fileRecord.VolumeOrAccountId = root;
                            records.Add(fileRecord);
                        }
                    }

                    // Progress is reported whenever this root's running record count is a multiple
                    // of 500 after a folder is processed.
                    if (records.Count % 500 == 0)
                    {
                        statusCallback?.Invoke(new FileSearchSourceStatus
                        {
                            Name = root,
                            Capability = FileSearchCapability.FileSystemWatcher,
                            IndexedItems = records.Count,
                            IsIndexing = true,
                            Message = "Reconciling local Drive mount"
                        });
                    }
                }

                yield return new FileSearchRecordBatch
                {
                    Source = FileSearchSource.DriveLocalMirror,
                    Capability = FileSearchCapability.FileSystemWatcher,
                    ScopeId = root,
                    Name = root,
                    Records = new List<FileSearchRecord>(records),
                    CompletedUtc = DateTime.UtcNow
                };
            }

            // Reached when no listed root exists; the message tells an empty root list apart from
            // listed roots that are not present.
            if (!scannedAnyRoot)
            {
                statusCallback?.Invoke(new FileSearchSourceStatus
                {
                    Name = "Google Drive local",
                    Capability = FileSearchCapability.FileSystemWatcher,
                    IndexedItems = 0,
                    LastUpdatedUtc = DateTime.UtcNow,
                    IsIndexing = false,
                    Message = roots.Count > 0 ? "No mounted Drive roots found" : "Waiting for Google Drive mount"
                });
            }
        }

        /// <summary>
        /// Copying into a list inside the try makes errors raised during lazy enumeration, such as
        /// access denial, land in the catch, so an unreadable folder adds nothing instead of
        /// stopping the scan.
        /// </summary>
        private static IEnumerable<string> SafeDirectories(string path)
        {
            try
            {
                return new List<string>(Directory.EnumerateDirectories(path));
            }
            catch
            {
                return new string[0];
            }
        }

        private static IEnumerable<string> SafeFiles(string path)
        {
            try
            {
                return new List<string>(Directory.EnumerateFiles(path));
            }
            catch
            {
                return new string[0];
            }
        }
    }
}
