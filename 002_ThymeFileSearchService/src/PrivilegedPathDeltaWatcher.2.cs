/*
 * Watches directory roots for created, renamed and deleted files and directories and turns each
 * event into an upsert or delete delta in a bounded queue that a consumer drains with TakeBatch.
 * Watcher callbacks run on their own threads and only enqueue; when the queue is full or a watcher
 * reports an error, the Overflowed flag is raised so the consumer knows events were lost. Upsert
 * records come from PrivilegedRecordFactory with the source value given at construction, and
 * deletes carry only the id that factory derives from the path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Thyme.FileSearch.Contracts;
using System;
using System.IO;
using System.Threading;

namespace Thyme.FileSearch.Service
{
    internal class PrivilegedPathDeltaWatcher : IDisposable
    {
        private const int MaxQueuedDeltas = 100000;
        /// <summary>
        /// Bounded at 100000 entries; Enqueue uses the non-waiting TryAdd, so a full queue drops
        /// the delta instead of blocking the watcher thread.
        /// </summary>
        private readonly BlockingCollection<JournalDeltaDto> queue = new BlockingCollection<JournalDeltaDto>(MaxQueuedDeltas);
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private readonly int source;
        private readonly FileSearchIgnoredPathSet ignoredPathSet;
        /// <summary>
        /// Volatile because watcher threads set it and the consumer reads it; nothing in this class
        /// clears it.
        /// </summary>
        private volatile bool overflowed;

        public PrivilegedPathDeltaWatcher(IEnumerable<string> roots, int source, IEnumerable<string> ignoredPaths = null)
        {
            this.source = source;
            this.ignoredPathSet = new FileSearchIgnoredPathSet(ignoredPaths);
            // A null root list gives no watchers; roots that fail normalization or are ignored are
            // skipped silently, which HasWatchers lets the caller detect.
            foreach (string root in roots ?? new string[0])
                AddWatcher(root);
        }

        public bool HasWatchers { get { return watchers.Count > 0; } }
        public bool Overflowed { get { return overflowed; } }

        public IList<JournalDeltaDto> TakeBatch(CancellationToken token)
        {
            List<JournalDeltaDto> batch = new List<JournalDeltaDto>();
            JournalDeltaDto first;
            // Waits up to one second for the first delta, throwing if the token is canceled, then
            // drains without waiting until the batch holds 512 entries; a timeout returns an empty
            // list.
            if (!queue.TryTake(out first, 1000, token))
                return batch;
            batch.Add(first);
            JournalDeltaDto next;
            while (batch.Count < 512 && queue.TryTake(out next))
                batch.Add(next);
            return batch;
        }

        public void Dispose()
        {
            foreach (FileSystemWatcher watcher in watchers)
            {
                // Raising stops before handlers are detached and the queue disposed; a handler
                // already running that hits the disposed queue has its exception swallowed by the
                // try in EnqueueUpsert or EnqueueDelete.
                watcher.EnableRaisingEvents = false;
                watcher.Created -= OnChanged;
                watcher.Renamed -= OnRenamed;
                watcher.Deleted -= OnDeleted;
                watcher.Error -= OnError;
                watcher.Dispose();
            }
            watchers.Clear();
            queue.Dispose();
        }

        private void AddWatcher(string root)
        {
            string normalized;
            string error;
            if (!PrivilegedGoogleDriveRootIndexer.TryNormalizeRoot(root, out normalized, out error))
                return;
            if (ignoredPathSet.IsIgnored(normalized))
                return;

            FileSystemWatcher watcher = new FileSystemWatcher(normalized);
            watcher.InternalBufferSize = 64 * 1024;
            watcher.IncludeSubdirectories = true;
            // Only name changes are reported, so writes to file contents raise no events.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
            watcher.Created += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.Deleted += OnDeleted;
            watcher.Error += OnError;
            watcher.EnableRaisingEvents = true;
            watchers.Add(watcher);
        }

        private void OnChanged(object sender, FileSystemEventArgs e) { EnqueueUpsert(e.FullPath); }
        /// <summary>
        /// The old path's delete goes first because record ids come from paths, so the item is
        /// removed under its old id and re-added under its new one.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e) { EnqueueDelete(e.OldFullPath); EnqueueUpsert(e.FullPath); }
        private void OnDeleted(object sender, FileSystemEventArgs e) { EnqueueDelete(e.FullPath); }
        /// <summary>
        /// The error event signals lost notifications, such as an overflowed internal buffer.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e) { overflowed = true; }

        private void EnqueueUpsert(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                if (ignoredPathSet.IsIgnored(path)) return;
                bool isDirectory = Directory.Exists(path);
                bool isFile = File.Exists(path);
                // The item may have vanished between the event and this check; nothing is queued
                // then.
                if (!isDirectory && !isFile) return;
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(path));
                FileSearchRecordDto record = PrivilegedRecordFactory.CreateRecord(path, isDirectory, drive, source, GetScope(path));
                if (record == null) return;
                // Usn is stamped with the current UTC tick count, not a journal sequence number.
                Enqueue(new JournalDeltaDto
                {
                    Kind = JournalDeltaKind.Upsert,
                    Record = record,
                    Usn = DateTime.UtcNow.Ticks
                });
            }
            catch { }
        }

        private void EnqueueDelete(string path)
        {
            try
            {
                // No existence check, because the path is already gone.
                if (ignoredPathSet.IsIgnored(path)) return;
                string id = PrivilegedRecordFactory.CreateRecordId(path);
                if (string.IsNullOrEmpty(id)) return;
                Enqueue(new JournalDeltaDto { Kind = JournalDeltaKind.Delete, RecordId = id, Usn = DateTime.UtcNow.Ticks });
            }
            catch { }
        }

        private void Enqueue(JournalDeltaDto delta)
        {
            if (!queue.TryAdd(delta))
                overflowed = true;
        }

        /// <summary>
        /// For source 2, returns the trimmed root of the first watcher containing the path:
        /// "D:\Data\x.txt" under watcher "D:\Data" gives "D:\Data", while "D:\Database\y" does not
        /// match because a separator must follow the root. Otherwise, or with no match, returns the
        /// drive root such as "D:\".
        /// </summary>
        private string GetScope(string path)
        {
            if (source == 2)
            {
                foreach (FileSystemWatcher watcher in watchers)
                {
                    string scope = watcher.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string candidate = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (candidate.Equals(scope, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(scope + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return scope;
                }
            }
            return Path.GetPathRoot(path);
        }
    }
}
