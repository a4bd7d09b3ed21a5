/*
 * Turns file-system watcher events under a set of roots into Upsert and Delete deltas held in a
 * bounded blocking queue, which a consumer drains with TakeBatch. Each root gets a recursive
 * watcher. For sources other than the local mirror, the drive roots also get non-recursive
 * watchers: a top-level directory created or renamed later gains its own recursive watcher, and
 * one deleted or renamed away loses it. New or renamed directories are walked on a background task
 * to emit deltas for their contents. A full queue or a watcher error sets Overflowed, and the
 * watcher list, shared with event threads, is guarded by watchersLock.
 */
using System.Collections.Concurrent;
using Thyme.FileSearch.Contracts;

namespace Thyme.FileSearch.Service;

internal sealed class PrivilegedPathDeltaWatcher : IDisposable
{
    private const int MaxQueuedDeltas = 100000;

    private readonly int source;
    private readonly FileSearchIgnoredPathSet ignoredPathSet;
    /// <summary>
    /// Bounded at 100000; once full, TryAdd fails at once and the delta is lost, which is recorded
    /// only through the overflow flag.
    /// </summary>
    private readonly BlockingCollection<JournalDeltaDto> queue = new(MaxQueuedDeltas);
    private readonly List<FileSystemWatcher> watchers = [];
    private readonly object watchersLock = new();
    /// <summary>
    /// Volatile because event handlers and background walks read it without taking the lock.
    /// </summary>
    private volatile bool disposed;
    /// <summary>
    /// Only ever set to true; nothing in this class clears it.
    /// </summary>
    private volatile bool overflowed;

    public PrivilegedPathDeltaWatcher(IEnumerable<string> roots, int source, IEnumerable<string>? ignoredPaths = null)
    {
        this.source = source;
        ignoredPathSet = new FileSearchIgnoredPathSet(ignoredPaths);
        // A null roots sequence creates no watchers, which leaves HasWatchers false and so also
        // skips drive-root watchers.
        var normalizedRoots = (roots ?? []).ToList();
        foreach (var root in normalizedRoots)
        {
            AddWatcher(root, recursive: true);
        }

        if (source != PrivilegedRecordFactory.DriveLocalMirrorSource && HasWatchers)
        {
            // Roots on the same drive share one drive-root watcher, so "C:\Users\a" and "C:\Data"
            // give a single non-recursive watcher on "C:\"; unparsable roots yield null and are
            // filtered out.
            foreach (var driveRoot in normalizedRoots
                .Select(GetDriveRoot)
                .Where(root => root is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase)!)
            {
                AddWatcher(driveRoot!, recursive: false);
            }
        }
    }

    public bool HasWatchers
    {
        get
        {
            lock (watchersLock)
            {
                return watchers.Count > 0;
            }
        }
    }

    public bool Overflowed => overflowed;

    /// <summary>
    /// Waits up to one second for the first delta and throws if the token is cancelled. It then
    /// takes only what is already queued, up to 512 deltas in all; a timeout gives an empty list.
    /// </summary>
    public IList<JournalDeltaDto> TakeBatch(CancellationToken token)
    {
        var batch = new List<JournalDeltaDto>();
        if (!queue.TryTake(out var first, 1000, token))
        {
            return batch;
        }

        batch.Add(first);
        while (batch.Count < 512 && queue.TryTake(out var next))
        {
            batch.Add(next);
        }

        return batch;
    }

    /// <summary>
    /// The flag is raised before the lock so that AddWatcher refuses new watchers and background
    /// walks stop. Events that arrive after the queue is disposed throw inside the catch-all blocks
    /// of EnqueueUpsert and EnqueueDelete.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        lock (watchersLock)
        {
            foreach (var watcher in watchers)
            {
                DisposeWatcher(watcher);
            }

            watchers.Clear();
        }

        queue.Dispose();
    }

    /// <summary>
    /// The root must be an existing directory that TryNormalizeRoot accepts. Ignored roots are
    /// skipped, and so are duplicates with the same path and recursion, so one path can hold both a
    /// recursive and a non-recursive watcher.
    /// </summary>
    private void AddWatcher(string root, bool recursive)
    {
        if (!PrivilegedGoogleDriveRootIndexer.TryNormalizeRoot(root, out var normalizedRoot, out _))
        {
            return;
        }

        if (ignoredPathSet.IsIgnored(normalizedRoot!))
        {
            return;
        }

        lock (watchersLock)
        {
            if (disposed || watchers.Any(w => w.IncludeSubdirectories == recursive && SamePath(w.Path, normalizedRoot!)))
            {
                return;
            }

            // Only file and directory name changes are watched, and no Changed handler is
            // attached, so edits to file contents produce no delta.
            var watcher = new FileSystemWatcher(normalizedRoot!)
            {
                InternalBufferSize = 64 * 1024,
                IncludeSubdirectories = recursive,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
            };
            watcher.Created += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.Deleted += OnDeleted;
            watcher.Error += OnError;
            watcher.EnableRaisingEvents = true;
            watchers.Add(watcher);
        }
    }

    /// <summary>
    /// Removes only the recursive watcher for that path; non-recursive drive-root watchers stay.
    /// </summary>
    private void RemoveRecursiveWatcher(string root)
    {
        lock (watchersLock)
        {
            var watcher = watchers.FirstOrDefault(w => w.IncludeSubdirectories && SamePath(w.Path, root));
            if (watcher is null)
            {
                return;
            }

            watchers.Remove(watcher);
            DisposeWatcher(watcher);
        }
    }

    private void DisposeWatcher(FileSystemWatcher watcher)
    {
        watcher.EnableRaisingEvents = false;
        watcher.Created -= OnChanged;
        watcher.Renamed -= OnRenamed;
        watcher.Deleted -= OnDeleted;
        watcher.Error -= OnError;
        watcher.Dispose();
    }

    /// <summary>
    /// Wired to Created. A new directory is upserted itself, then walked in the background, because
    /// it may arrive with contents already inside; under a drive-root watcher it also gets its own
    /// recursive watcher.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        EnqueueUpsert(e.FullPath);
        if (!Directory.Exists(e.FullPath))
        {
            return;
        }

        if (IsDriveRootWatcher(sender))
        {
            WatchNewTopLevelDirectory(e.FullPath);
        }

        EnqueueSubtree(e.FullPath, null);
    }

    /// <summary>
    /// For a directory, every descendant gets a delete at its old location and an upsert at its new
    /// one, so renaming "C:\A" to "C:\B" deletes "C:\A\x.txt" and upserts "C:\B\x.txt".
    /// </summary>
    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        EnqueueDelete(e.OldFullPath);
        EnqueueUpsert(e.FullPath);
        if (!Directory.Exists(e.FullPath))
        {
            return;
        }

        if (IsDriveRootWatcher(sender))
        {
            RemoveRecursiveWatcher(e.OldFullPath);
            WatchNewTopLevelDirectory(e.FullPath);
        }

        EnqueueSubtree(e.FullPath, e.OldFullPath);
    }

    /// <summary>
    /// Only the deleted path itself gets a delta; on a drive-root watcher, the recursive watcher
    /// for that path is also dropped.
    /// </summary>
    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        EnqueueDelete(e.FullPath);
        if (IsDriveRootWatcher(sender))
        {
            RemoveRecursiveWatcher(e.FullPath);
        }
    }

    /// <summary>
    /// Raised on internal buffer overflow among other failures; only the flag is set, and recovery
    /// is left to whoever reads Overflowed.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e)
    {
        overflowed = true;
    }

    /// <summary>
    /// Only drive-root watchers are created non-recursive here, so this check identifies them.
    /// </summary>
    private static bool IsDriveRootWatcher(object sender)
        => sender is FileSystemWatcher watcher && !watcher.IncludeSubdirectories;

    private void WatchNewTopLevelDirectory(string path)
    {
        // Top-level names that PrivilegedPipeServer treats as system directories get no recursive
        // watcher.
        if (PrivilegedPipeServer.IsKnownSystemDirectoryName(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))))
        {
            return;
        }

        AddWatcher(path, recursive: true);
    }

    /// <summary>
    /// Runs fire-and-forget on the thread pool, so these deltas can interleave with later watcher
    /// events. Substring keeps the leading separator: "C:\B\x.txt" minus "C:\B", appended to
    /// "C:\A", gives "C:\A\x.txt".
    /// </summary>
    private void EnqueueSubtree(string root, string? oldRoot)
    {
        Task.Run(() =>
        {
            foreach (var path in EnumerateSubtree(root, ignoredPathSet, () => disposed))
            {
                if (disposed)
                {
                    return;
                }

                if (oldRoot is not null)
                {
                    EnqueueDelete(oldRoot + path.Substring(root.Length));
                }

                EnqueueUpsert(path);
            }
        });
    }

    /// <summary>
    /// Iterative and depth-first; yields descendants but not the root, checks stopped once per
    /// directory, and skips ignored children without descending into them. It does not follow
    /// reparse points such as junctions, which avoids loops; unreadable directories and attribute
    /// failures are passed over silently.
    /// </summary>
    internal static IEnumerable<string> EnumerateSubtree(string root, FileSearchIgnoredPathSet ignoredPathSet, Func<bool> stopped)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0 && !stopped())
        {
            var current = pending.Pop();
            string[] children;
            try
            {
                children = Directory.GetFileSystemEntries(current);
            }
            catch
            {
                continue;
            }

            foreach (var child in children)
            {
                if (ignoredPathSet.IsIgnored(child))
                {
                    continue;
                }

                yield return child;
                try
                {
                    var attributes = File.GetAttributes(child);
                    if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        pending.Push(child);
                    }
                }
                catch
                {
                }
            }
        }
    }

    private void EnqueueUpsert(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (ignoredPathSet.IsIgnored(path))
            {
                return;
            }

            // The path may be gone by the time the event is handled, and a vanished path produces
            // no delta.
            var isDirectory = Directory.Exists(path);
            var isFile = File.Exists(path);
            if (!isDirectory && !isFile)
            {
                return;
            }

            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            var record = PrivilegedRecordFactory.CreateRecord(path, isDirectory, drive, source, GetScope(path));
            if (record is null)
            {
                return;
            }

            // Usn holds the current UTC tick count rather than a journal number.
            Enqueue(new JournalDeltaDto
            {
                Kind = JournalDeltaKind.Upsert,
                Record = record,
                Usn = DateTime.UtcNow.Ticks
            });
        }
        catch
        {
        }
    }

    private void EnqueueDelete(string path)
    {
        try
        {
            // There is no existence check, since the path is already gone; the id is computed from
            // the path string alone.
            if (ignoredPathSet.IsIgnored(path))
            {
                return;
            }

            var id = PrivilegedRecordFactory.CreateRecordId(path);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            Enqueue(new JournalDeltaDto
            {
                Kind = JournalDeltaKind.Delete,
                RecordId = id,
                Usn = DateTime.UtcNow.Ticks
            });
        }
        catch
        {
        }
    }

    private void Enqueue(JournalDeltaDto delta)
    {
        // TryAdd without a timeout never waits, so a full queue drops the delta and sets
        // overflowed.
        if (!queue.TryAdd(delta))
        {
            overflowed = true;
        }
    }

    /// <summary>
    /// For the local-mirror source, scope is the first watched root equal to or containing the
    /// path. Under watcher "G:\My Drive", the path "G:\My Drive\a.txt" maps to "G:\My Drive", but
    /// "G:\My Drive2" does not match. Other sources and unmatched paths use the drive root.
    /// </summary>
    private string GetScope(string path)
    {
        if (source == PrivilegedRecordFactory.DriveLocalMirrorSource)
        {
            lock (watchersLock)
            {
                foreach (var watcher in watchers)
                {
                    var root = watcher.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (trimmed.Equals(root, StringComparison.OrdinalIgnoreCase))
                    {
                        return root;
                    }

                    if (trimmed.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return root;
                    }
                }
            }
        }

        return Path.GetPathRoot(path)!;
    }

    private static string? GetDriveRoot(string path)
    {
        try
        {
            return Path.GetPathRoot(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive and blind to trailing separators, so "C:\Data\" and "c:\data" match.
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(a.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            b.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
}
