/*
 * Walks a directory tree depth-first and lazily yields one record per directory and file, each
 * built by PrivilegedRecordFactory with source value 2 and the normalized root as the last
 * argument. A stack holds directories still to visit; each popped directory is yielded before its
 * files, and its subdirectories are pushed to be visited later. Ignored paths are skipped with
 * everything beneath them, and directories that cannot be listed are counted instead of stopping
 * the walk. TryNormalizeRoot lets callers check a root before use.
 */
using Thyme.FileSearch.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Thyme.FileSearch.Service
{
    internal class PrivilegedGoogleDriveRootIndexer
    {
        /// <summary>
        /// Grows by one for each listing call that throws and is never reset, so it accumulates
        /// across walks on the same instance; a directory whose subdirectory and file listings both
        /// fail adds two.
        /// </summary>
        private int inaccessibleDirectories;

        public int InaccessibleDirectories { get { return inaccessibleDirectories; } }

        /// <summary>
        /// An iterator: nothing runs, not even root normalization, until the caller starts
        /// enumerating, and cancellation is checked per directory and per file.
        /// </summary>
        public IEnumerable<FileSearchRecordDto> EnumerateRecords(string rootPath, CancellationToken token, IEnumerable<string> ignoredPaths = null)
        {
            string root = NormalizeRoot(rootPath);
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
            FileSearchIgnoredPathSet ignoredPathSet = new Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet(ignoredPaths);
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string current = pending.Pop();
                // Checked again on pop because the root itself was pushed without a check.
                if (ignoredPathSet.IsIgnored(current))
                    continue;

                FileSearchRecordDto directoryRecord = PrivilegedRecordFactory.CreateRecord(current, true, drive, 2, root);
                if (directoryRecord != null)
                    yield return directoryRecord;

                foreach (string directory in SafeDirectories(current))
                {
                    if (!ignoredPathSet.IsIgnored(directory))
                        pending.Push(directory);
                }
                foreach (string file in SafeFiles(current))
                {
                    token.ThrowIfCancellationRequested();
                    if (ignoredPathSet.IsIgnored(file))
                        continue;
                    FileSearchRecordDto fileRecord = PrivilegedRecordFactory.CreateRecord(file, false, drive, 2, root);
                    if (fileRecord != null)
                        yield return fileRecord;
                }
            }
        }

        public static bool TryNormalizeRoot(string rootPath, out string normalizedRoot, out string error)
        {
            normalizedRoot = null;
            error = null;
            if (string.IsNullOrWhiteSpace(rootPath)) { error = "Root path is empty."; return false; }

            try
            {
                string full = Path.GetFullPath(rootPath.Trim());
                if (!Directory.Exists(full)) { error = "Root path does not exist."; return false; }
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
        /// A drive root keeps its trailing separator because trimming "C:\" would leave "C:", which
        /// Windows reads as the current directory on that drive; other paths lose it, e.g.
        /// "D:\Data\" becomes "D:\Data".
        /// </summary>
        private static string NormalizeRoot(string rootPath)
        {
            string full = Path.GetFullPath(rootPath.Trim());
            string rootDirectory = Path.GetPathRoot(full);
            if (string.Equals(full, rootDirectory, StringComparison.OrdinalIgnoreCase))
                return rootDirectory;
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private IEnumerable<string> SafeDirectories(string path)
        {
            // Copying into a List forces the enumeration inside the try, so access errors raised
            // while iterating are caught here and not in the caller's loop.
            try { return new List<string>(Directory.EnumerateDirectories(path)); }
            catch { inaccessibleDirectories++; return new string[0]; }
        }

        private IEnumerable<string> SafeFiles(string path)
        {
            try { return new List<string>(Directory.EnumerateFiles(path)); }
            catch { inaccessibleDirectories++; return new string[0]; }
        }
    }
}
