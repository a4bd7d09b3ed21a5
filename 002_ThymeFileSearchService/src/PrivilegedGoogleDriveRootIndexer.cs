/*
 * Walks a folder tree depth-first and yields a search record for each directory and file under a
 * given root, tagging each with the local-mirror source and using the root as scope. An explicit
 * stack replaces recursion. Ignored paths are skipped both when pushed and when popped. Listings
 * that fail are counted in InaccessibleDirectories instead of ending the walk. TryNormalizeRoot
 * lets callers validate a root before building watchers or walks on it.
 */
using Thyme.FileSearch.Contracts;

namespace Thyme.FileSearch.Service;

internal sealed class PrivilegedGoogleDriveRootIndexer
{
    /// <summary>
    /// Accumulates across every call on this instance and is never reset here; one unreadable
    /// directory can add two, once for its subdirectories and once for its files.
    /// </summary>
    public int InaccessibleDirectories { get; private set; }

    /// <summary>
    /// An iterator: nothing runs until the caller first advances it, not even root normalization,
    /// so a bad root throws at that point; cancellation is checked once per directory and once per
    /// file.
    /// </summary>
    public IEnumerable<FileSearchRecordDto> EnumerateRecords(
        string rootPath,
        CancellationToken token,
        IEnumerable<string>? ignoredPaths = null)
    {
        var root = NormalizeRoot(rootPath);
        // Every record shares the volume of the normalized root.
        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        var ignoredPathSet = new FileSearchIgnoredPathSet(ignoredPaths);
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var current = stack.Pop();
            if (ignoredPathSet.IsIgnored(current))
            {
                continue;
            }

            // The root itself is emitted as the first directory record.
            var dir = PrivilegedRecordFactory.CreateRecord(
                current,
                true,
                drive,
                PrivilegedRecordFactory.DriveLocalMirrorSource,
                root);
            if (dir is not null)
            {
                yield return dir;
            }

            // All children are pushed before this folder's files are yielded, and the last one
            // pushed is visited next, so siblings come out in reverse listing order.
            foreach (var child in SafeDirectories(current))
            {
                if (!ignoredPathSet.IsIgnored(child))
                {
                    stack.Push(child);
                }
            }

            foreach (var file in SafeFiles(current))
            {
                token.ThrowIfCancellationRequested();
                if (ignoredPathSet.IsIgnored(file))
                {
                    continue;
                }

                var record = PrivilegedRecordFactory.CreateRecord(
                    file,
                    false,
                    drive,
                    PrivilegedRecordFactory.DriveLocalMirrorSource,
                    root);
                if (record is not null)
                {
                    yield return record;
                }
            }
        }
    }

    /// <summary>
    /// Reports failure through error instead of throwing: blank input, a path that is not an
    /// existing directory, or any exception from path resolution gives false with a message.
    /// </summary>
    public static bool TryNormalizeRoot(string? rootPath, out string? normalizedRoot, out string? error)
    {
        normalizedRoot = null;
        error = null;
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            error = "Root path is empty.";
            return false;
        }

        try
        {
            var full = Path.GetFullPath(rootPath.Trim());
            if (!Directory.Exists(full))
            {
                error = "Root path does not exist.";
                return false;
            }

            normalizedRoot = NormalizeRoot(full);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// "D:\Drive\" becomes "D:\Drive", but a drive root such as "D:\" keeps its separator, since
    /// "D:" alone names that drive's current directory.
    /// </summary>
    private static string NormalizeRoot(string rootPath)
    {
        var full = Path.GetFullPath(rootPath.Trim());
        var driveRoot = Path.GetPathRoot(full)!;
        return string.Equals(full, driveRoot, StringComparison.OrdinalIgnoreCase)
            ? driveRoot
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private IEnumerable<string> SafeDirectories(string path)
    {
        try
        {
            // Copying into a list forces the lazy enumeration to run inside the try, so access
            // errors raised while iterating are caught here as well.
            return new List<string>(Directory.EnumerateDirectories(path));
        }
        catch
        {
            InaccessibleDirectories++;
            return [];
        }
    }

    private IEnumerable<string> SafeFiles(string path)
    {
        try
        {
            return new List<string>(Directory.EnumerateFiles(path));
        }
        catch
        {
            InaccessibleDirectories++;
            return [];
        }
    }
}
