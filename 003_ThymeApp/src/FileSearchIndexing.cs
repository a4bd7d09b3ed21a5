/*
 * Collects file-indexing helpers that share no state: a debounced, batched save queue; a
 * background icon loader that writes icons into reply objects; a watcher that turns file-system
 * events into upsert and delete calls; and read-only lookup tables over file search records. In
 * the save queue, Schedule adds work to a shared pending map, a timer or the force-flush path
 * calls WritePending, and that drains the map under a lock before saving. Snapshot lookups return
 * positions into the snapshot's Records list, not the records themselves. Callers resolve each
 * position against that same list.
 */
namespace ThymeApp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Welnofen.Utils;
    public class QueuedSaveService
    {
        /// <summary>
        /// Worked example: if Schedule runs every 200 ms from t=0, each call restarts the 500 ms
        /// timer, so no tick ever fires. The call at t=3000 finds the batch 3000 ms old, and
        /// RestartTimer writes immediately.
        /// </summary>
        public const int DebounceMs = 500;
        public const int MaxDelayMs = 3000; // Force flush after 3s even if events continue

        /// <summary>
        /// A DispatcherTimer belongs to the dispatcher of the thread that creates it, so ticks and
        /// the writes they trigger run on that thread.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _debounceTimer;
        /// <summary>
        /// Keyed case-insensitively by file name, so scheduling the same file twice before a flush
        /// keeps only the latest object.
        /// </summary>
        private readonly Dictionary<string, ISavable> _pending = new Dictionary<string, ISavable>(StringComparer.OrdinalIgnoreCase);
        private readonly object _pendingLock = new object();
        /// <summary>
        /// DateTime.MinValue means no batch is open. The first Schedule after a flush sets it, and
        /// WritePending resets it.
        /// </summary>
        private DateTime _batchStart = DateTime.MinValue;

        public QueuedSaveService()
        {
            _debounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(DebounceMs)
            };
            _debounceTimer.Tick += OnTimerTick;
        }

        /// <summary>
        /// Schedule a save. Each new call resets the 500ms timer.
        /// After DebounceMs of quiet, all pending writes flush in one batch.
        /// </summary>
        public void Schedule(ISavable savable)
        {
            // Null is ignored and does not restart the timer.
            if (savable == null) return;

            lock (_pendingLock)
            {
                string key = savable.GetFileName();
                _pending[key] = savable;
                // Only the first item of a batch stamps the start time, so MaxDelayMs is measured
                // from the oldest pending write.
                if (_batchStart == DateTime.MinValue)
                    _batchStart = DateTime.UtcNow;
            }

            // The DispatcherTimer may only be touched on its owning
            // dispatcher thread, and Schedule() can be called from a
            // background thread, so marshal the restart when needed.
            if (_debounceTimer.Dispatcher.CheckAccess())
                RestartTimer();
            else
                _debounceTimer.Dispatcher.BeginInvoke(new Action(RestartTimer));
        }

        /// <summary>
        /// Flush remaining pending writes immediately (call on shutdown).
        /// </summary>
        public void FlushAll()
        {
            // The write runs on the calling thread. Stopping the timer first cancels a tick that
            // would otherwise find an empty queue.
            _debounceTimer.IsEnabled = false;
            WritePending();
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // The timer acts as a one-shot: it stays off until the next Schedule arms it again.
            _debounceTimer.IsEnabled = false;
            WritePending();
        }

        private void RestartTimer()
        {
            // Force-flush if batching too long (prevents starvation under continuous events)
            bool forceFlush;
            lock (_pendingLock)
            {
                // Read under the lock because Schedule may write _batchStart from another thread.
                forceFlush = _batchStart != DateTime.MinValue &&
                    (DateTime.UtcNow - _batchStart).TotalMilliseconds >= MaxDelayMs;
            }

            if (forceFlush)
            {
                _debounceTimer.IsEnabled = false;
                WritePending();
                return;
            }

            // Setting IsEnabled to true on a running timer does not reset its countdown, so
            // toggling it off first restarts the full 500 ms interval.
            _debounceTimer.IsEnabled = false;
            _debounceTimer.IsEnabled = true;
        }

        private void WritePending()
        {
            List<ISavable> toSave;
            lock (_pendingLock)
            {
                // An empty queue returns at once, so extra ticks or a repeated FlushAll do
                // nothing.
                if (_pending.Count == 0) return;
                // The queue is copied and cleared under the lock, and saving happens outside it.
                // Schedule calls made during slow saves are not blocked, and they start a new
                // batch.
                toSave = new List<ISavable>(_pending.Values);
                _pending.Clear();
                _batchStart = DateTime.MinValue;
            }

            foreach (var savable in toSave)
            {
                // One failing save is logged and the rest continue. The failed item is not queued
                // again.
                try { Thyme.Saves.SavePref(savable); }
                catch (Exception ex) { Log.Exception(ex, $"QueuedSaveService: failed to save {savable.GetFileName()}"); }
            }
        }
    }

    public static class FileIconHydrationService
    {
        /// <summary>
        /// Extract icons for every <paramref name="entries"/> entry on a
        /// background thread and write the result back to the corresponding
        /// RReply's <c>icon</c> property. <paramref name="onComplete"/> is
        /// invoked once at the end if at least one icon was set and the
        /// batch was not cancelled.
        /// </summary>
        public static void HydrateBatchAsync(
            IList<HydrationEntry> entries,
            Func<string, System.Windows.Media.ImageSource> iconExtractor,
            System.Threading.CancellationToken cancellationToken,
            Action onComplete = null)
        {
            // No task starts for null or empty input, and onComplete is not called.
            if (entries == null || entries.Count == 0) return;

            // Passing the token to Task.Run skips the whole run if it is already cancelled.
            // Inside, the loop checks the token before each entry.
            System.Threading.Tasks.Task.Run(() =>
            {
                bool extractedAny = false;
                foreach (var entry in entries)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    if (entry.Reply == null || string.IsNullOrEmpty(entry.FilePath)) continue;

                    try
                    {
                        var icon = iconExtractor(entry.FilePath);
                        // A null icon is skipped and does not count toward extractedAny.
                        if (icon == null) continue;

                        // Freeze so the image can be used from the UI
                        // thread after being created on this background
                        // thread.
                        try { icon.Freeze(); }
                        catch (InvalidOperationException) { /* cannot be frozen */ }

                        // The property is assigned on the background thread.
                        entry.Reply.icon = icon;
                        extractedAny = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[FileIconHydration] Failed for {entry.FilePath}: {ex.Message}");
                    }
                }

                // onComplete runs on the pool thread, not the UI thread. It runs only if at least
                // one icon was set and the token was still uncancelled after the loop.
                if (extractedAny && !cancellationToken.IsCancellationRequested)
                    onComplete?.Invoke();
            }, cancellationToken);
        }
    }
    /// <summary>
    /// Pairs the reply to update with the path whose icon it should receive. Both values are fixed
    /// at construction.
    /// </summary>
    public sealed class HydrationEntry
    {
        public HydrationEntry(RReply reply, string filePath)
        {
            Reply = reply;
            FilePath = filePath;
        }

        public RReply Reply { get; }
        public string FilePath { get; }
    }

    /// <summary>
    /// Watches locally configured search roots and keeps the persistent file
    /// index up to date without requiring a full rescan after every new file.
    /// </summary>
    public class DirectoryWatcherIndexer : IDisposable
    {
        private readonly Action<FileSearchRecord> upsert;
        private readonly Action<string> delete;
        /// <summary>
        /// When null, every path is indexed. Null upsert or delete callbacks are skipped through
        /// the ?. calls.
        /// </summary>
        private readonly Func<string, bool> shouldIndexPath;
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        public DirectoryWatcherIndexer(Action<FileSearchRecord> upsert, Action<string> delete, Func<string, bool> shouldIndexPath = null)
        {
            this.upsert = upsert;
            this.delete = delete;
            this.shouldIndexPath = shouldIndexPath;
        }

        /// <summary>
        /// Missing roots are silently ignored. Each call adds a new watcher, so watching the same
        /// root twice raises each event twice.
        /// </summary>
        public void Watch(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return;

            FileSystemWatcher watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            watcher.Created += OnCreatedOrChanged;
            watcher.Changed += OnCreatedOrChanged;
            watcher.Renamed += OnRenamed;
            watcher.Deleted += OnDeleted;
            watchers.Add(watcher);
        }

        private void OnCreatedOrChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            try
            {
                if (!ShouldIndex(e.FullPath))
                    return;

                // The drive is taken from the path's root and passed to CreateRecord for the
                // record.
                var drive = new DriveInfo(Path.GetPathRoot(e.FullPath));
                // The path may be gone by the time the event is handled. In that case nothing is
                // upserted.
                bool isDirectory = Directory.Exists(e.FullPath);
                bool isFile = File.Exists(e.FullPath);
                if (!isDirectory && !isFile)
                    return;

                var record = LocalVolumeIndexer.CreateRecord(e.FullPath, isDirectory, drive);
                if (record != null)
                    upsert?.Invoke(record);
            }
            catch (Exception ex)
            {
                // Watcher events arrive on thread-pool threads, so an exception escaping here
                // would be unhandled.
                Log.Warning($"[FileSearch] Watcher update failed for {e.FullPath}: {ex.Message}");
            }
        }

        private void OnRenamed(object sender, System.IO.RenamedEventArgs e)
        {
            // Records are keyed by the stable id of their full path, so a rename removes the old
            // key before the new path is indexed.
            if (ShouldIndex(e.OldFullPath))
                delete?.Invoke(FileSearchUtilities.CreateStableLocalId(e.OldFullPath));

            // For a rename, e.FullPath is the new path, so this indexes the item under its new
            // name.
            OnCreatedOrChanged(sender, e);
        }

        private void OnDeleted(object sender, System.IO.FileSystemEventArgs e)
        {
            // Uses the same stable-id function as the rename path, so deletes remove the key that
            // CreateRecord's path maps to.
            if (ShouldIndex(e.FullPath))
                delete?.Invoke(FileSearchUtilities.CreateStableLocalId(e.FullPath));
        }

        private bool ShouldIndex(string path)
        {
            return shouldIndexPath == null || shouldIndexPath(path);
        }

        /// <summary>
        /// Events stop before each watcher is disposed. The list is cleared, so a second Dispose
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var watcher in watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            watchers.Clear();
        }
    }

    /// <summary>
    /// Immutable view of the searchable index.
    /// </summary>
    public class FileSearchSnapshot
    {
        /// <summary>
        /// Each map goes from a key to the positions of matching records in Records. Because the
        /// constructor adds positions in ascending order, every list is sorted.
        /// </summary>
        private readonly Dictionary<string, List<int>> exactNameIndex;
        private readonly Dictionary<string, List<int>> extensionIndex;
        private readonly Dictionary<string, List<int>> prefixIndex;
        private readonly Dictionary<string, List<int>> folderPrefixIndex;
        private readonly Dictionary<string, List<int>> filePrefixIndex;

        public FileSearchSnapshot(IList<FileSearchRecord> records, DateTime lastUpdatedUtc)
        {
            // Null records become an empty list, so Records is never null.
            Records = records ?? new List<FileSearchRecord>();
            LastUpdatedUtc = lastUpdatedUtc;
            exactNameIndex = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // Extensions match case-insensitively. All other keys are ordinal and expect
            // already-normalized input.
            extensionIndex = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            prefixIndex = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            folderPrefixIndex = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            filePrefixIndex = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            // Positions are list indexes, so the lookups stay valid only while Records keeps this
            // order.
            for (int i = 0; i < Records.Count; i++)
                IndexRecord(Records[i], i);
        }

        public IList<FileSearchRecord> Records { get; private set; }

        public DateTime LastUpdatedUtc { get; private set; }

        public static readonly FileSearchSnapshot Empty = new FileSearchSnapshot(new List<FileSearchRecord>(), DateTime.MinValue);

        public IEnumerable<int> ExactNameCandidates(string normalizedName)
        {
            List<int> indexes;
            // A null name is looked up as "", which matches records whose NormalizedName was null
            // or empty.
            return exactNameIndex.TryGetValue(normalizedName ?? string.Empty, out indexes) ? indexes : Enumerable.Empty<int>();
        }

        public IEnumerable<int> ExtensionCandidates(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return Enumerable.Empty<int>();

            // Example: ".TXT" becomes "TXT", which matches a record stored with extension "txt"
            // because this map ignores case.
            extension = extension.TrimStart('.');
            List<int> indexes;
            return extensionIndex.TryGetValue(extension, out indexes) ? indexes : Enumerable.Empty<int>();
        }

        public IEnumerable<int> PrefixCandidates(string normalizedPrefix, int maxCandidates, FileSearchItemType? itemType = null)
        {
            if (string.IsNullOrEmpty(normalizedPrefix))
                return Enumerable.Empty<int>();

            // Buckets hold at most four characters. The query "report" therefore returns the
            // "repo" bucket, which also holds names like "repository".
            string bucket = normalizedPrefix.Length > 4 ? normalizedPrefix.Substring(0, 4) : normalizedPrefix;
            List<int> indexes;
            // A null item type, or any value other than Folder or File, uses the merged index.
            var source = itemType == FileSearchItemType.Folder ? folderPrefixIndex :
                         itemType == FileSearchItemType.File ? filePrefixIndex : prefixIndex;
            // The cap keeps the first positions in record order, not any ranking.
            return source.TryGetValue(bucket, out indexes) ? indexes.Take(maxCandidates) : Enumerable.Empty<int>();
        }

        private void IndexRecord(FileSearchRecord record, int index)
        {
            Add(exactNameIndex, record.NormalizedName ?? string.Empty, index);

            if (!string.IsNullOrEmpty(record.Extension))
                Add(extensionIndex, record.Extension, index);

            // The set removes duplicate prefixes, so a record appears only once per bucket even
            // when its name and tokens share a prefix.
            HashSet<string> prefixes = new HashSet<string>(StringComparer.Ordinal);
            string normalizedName = record.NormalizedName ?? record.DisplayName ?? string.Empty;
            AddPrefixKeys(prefixes, normalizedName);

            // Tokens is a pipe-separated list, and empty segments are dropped.
            if (!string.IsNullOrEmpty(record.Tokens))
            {
                foreach (string token in record.Tokens.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    AddPrefixKeys(prefixes, token);
            }

            // Tokens of the display name also contribute prefixes, so a later word in a name can
            // match a prefix query.
            foreach (string token in FileSearchUtilities.Tokenize(record.DisplayName ?? normalizedName))
                AddPrefixKeys(prefixes, token);

            foreach (string prefix in prefixes)
            {
                Add(prefixIndex, prefix, index);
                // Mirror into the per-type prefix index so a filtered
                // query can look up its bucket directly instead of
                // walking the merged one.
                if (record.ItemType == FileSearchItemType.Folder)
                    Add(folderPrefixIndex, prefix, index);
                else if (record.ItemType == FileSearchItemType.File)
                    Add(filePrefixIndex, prefix, index);
            }
        }

        private static void AddPrefixKeys(HashSet<string> prefixes, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            // Example: "ab" adds "a" and "ab", while "report" adds "r", "re", "rep" and "repo".
            int maxLength = Math.Min(4, value.Length);
            for (int length = 1; length <= maxLength; length++)
                prefixes.Add(value.Substring(0, length));
        }

        private static void Add(Dictionary<string, List<int>> map, string key, int value)
        {
            List<int> values;
            // A key's list is created on first use.
            if (!map.TryGetValue(key, out values))
            {
                values = new List<int>();
                map.Add(key, values);
            }
            values.Add(value);
        }
    }

    /// <summary>
    /// Immutable-ish summary of the persistent file index counts.
    /// </summary>
    public class FileSearchCountSnapshot
    {
        /// <summary>
        /// Shared zero-count instance with an empty scope map.
        /// </summary>
        public static readonly FileSearchCountSnapshot Empty = new FileSearchCountSnapshot(0, 0, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));

        public FileSearchCountSnapshot(int indexedItems, int availableItems, IDictionary<string, int> indexedByScope)
        {
            IndexedItems = indexedItems;
            AvailableItems = availableItems;
            // A supplied map is stored as passed. Null is replaced with an empty case-insensitive
            // map, so IndexedByScope is never null.
            IndexedByScope = indexedByScope ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        public int IndexedItems { get; private set; }

        public int AvailableItems { get; private set; }

        public IDictionary<string, int> IndexedByScope { get; private set; }
    }

}
