/*
 * Lists the files and folders of each local drive as a lazy stream of record chunks for an index
 * rebuild. Only ready fixed drives are read, plus removable ones when includeRemovableDrives is
 * set. A drive goes first to the privileged client when it says it can enumerate it; its chunks
 * are filtered with IsIndexableLocalPath. When the helper's last chunk is not Completed, the drive
 * is walked in process instead: one chunk per batch from Walk, a status report per batch, and a
 * final empty Completed chunk. Walk, IsIndexableLocalPath and CreateRecord are static and read no
 * instance state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Thyme.FileSearch.Contracts;

namespace ThymeApp
{
    /// <summary>
    /// Lists the local drives for a rebuild: through the helper service when it can read the
    /// volume, otherwise by walking the folders in process. Each drive ends with a Completed chunk.
    /// </summary>
    public class LocalVolumeIndexer
    {
        /// <summary>
        /// Same batch size as the helper's replies.
        /// </summary>
        private const int ChunkSize = FileSearchPipeConstants.DefaultBatchSize;

        /// <summary>
        /// The helper service skips the same top-level folders.
        /// </summary>
        private static readonly HashSet<string> SystemFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Windows", "Windows.old", "Program Files", "Program Files (x86)", "ProgramData",
            "System Volume Information", "$Recycle.Bin", "Recovery", "Documents and Settings"
        };

        private readonly bool includeRemovableDrives;
        private readonly Action<FileSearchSourceStatus> statusCallback;
        private readonly IPrivilegedFileSearchClient privilegedClient;
        /// <summary>
        /// Passed as given to the helper; the in-process checks use a FileSearchIgnoredPathSet
        /// built from it at the start of each enumeration.
        /// </summary>
        private readonly IList<string> ignoredPaths;

        public LocalVolumeIndexer(bool includeRemovableDrives, Action<FileSearchSourceStatus> statusCallback, IPrivilegedFileSearchClient privilegedClient, IList<string> normalizedIgnoredPaths)
        {
            this.includeRemovableDrives = includeRemovableDrives;
            this.statusCallback = statusCallback;
            this.privilegedClient = privilegedClient;
            // A null list becomes empty, so the helper and the ignored set never receive null.
            this.ignoredPaths = normalizedIgnoredPaths ?? new List<string>();
        }

        /// <summary>
        /// Lazy: each drive is read only as the caller iterates. Cancellation ends the sequence
        /// without the Completed chunk of the drive being read.
        /// </summary>
        public IEnumerable<FileSearchRecordChunk> EnumerateVolumeChunks(CancellationToken token)
        {
            // Read once per enumeration and shared by all drives; a Google Drive folder added
            // during the rebuild is not excluded until the next one.
            List<string> googleDriveRoots = GoogleDrivePathManager.GetAllGoogleDrivePaths();
            FileSearchIgnoredPathSet ignored = new FileSearchIgnoredPathSet(ignoredPaths);
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Checked between drives, so a cancelled rebuild yields nothing more for the
                // remaining drives.
                if (token.IsCancellationRequested)
                {
                    yield break;
                }

                if (!IsIndexedDrive(drive))
                {
                    continue;
                }

                if (privilegedClient != null && privilegedClient.CanEnumerate(drive, includeRemovableDrives))
                {
                    // Holds the Completed flag of the last helper chunk. It stays false if the
                    // helper yields nothing, throws, or stops without a Completed chunk, and then
                    // the drive falls through to the walk.
                    bool completed = false;
                    using (IEnumerator<FileSearchRecordChunk> chunks = privilegedClient.EnumerateVolumeChunks(drive, includeRemovableDrives, statusCallback, token, ignoredPaths).GetEnumerator())
                    {
                        while (true)
                        {
                            // C# allows no yield return inside a try that has a catch, so only
                            // MoveNext is guarded and chunks are pulled by hand. Cancellation is
                            // not caught and ends the whole sequence.
                            try
                            {
                                if (!chunks.MoveNext())
                                {
                                    break;
                                }
                            }
                            catch (Exception ex) when (!(ex is OperationCanceledException))
                            {
                                // A helper that fails midway leaves this drive to the walk below,
                                // whose records complete the same staged scope.
                                Log.Warning("[FileSearch] Helper enumeration of " + drive.Name + " failed: " + ex.Message);
                                break;
                            }

                            FileSearchRecordChunk chunk = chunks.Current;
                            // The helper lists system and Google Drive folders too; they are kept
                            // out as the walk keeps them out.
                            chunk.Records = chunk.Records.Where(r => IsIndexableLocalPath(r.FullPath, drive, googleDriveRoots, ignored)).ToList();
                            completed = chunk.Completed;
                            yield return chunk;
                        }
                    }

                    if (completed)
                    {
                        continue;
                    }
                }

                // Running total for this drive, reported with each batch: batches of 1200 and 300
                // records report 1200, then 1500.
                int count = 0;
                foreach (List<FileSearchRecord> records in Walk(drive.RootDirectory.FullName, drive, googleDriveRoots, ignored, token))
                {
                    count += records.Count;
                    statusCallback?.Invoke(new FileSearchSourceStatus
                    {
                        Name = drive.Name,
                        Capability = FileSearchCapability.DirectoryWalkOnly,
                        IndexedItems = count,
                        IsIndexing = true,
                        Message = "Scanning folders"
                    });
                    yield return CreateChunk(drive, records, false);
                }

                // Walk ends quietly on cancellation, so this check keeps a partly read drive from
                // being marked Completed.
                if (token.IsCancellationRequested)
                {
                    yield break;
                }

                // The empty Completed chunk marks the end of this drive's scope.
                yield return CreateChunk(drive, new List<FileSearchRecord>(), true);
            }
        }

        /// <summary>
        /// Depth first with an explicit stack, in lists of up to ChunkSize records; start itself
        /// gets no record. Unreadable folders are skipped, and reparse points (junctions, links)
        /// are listed but not entered, so the walk cannot run in circles.
        /// </summary>
        internal static IEnumerable<List<FileSearchRecord>> Walk(string start, DriveInfo drive, IEnumerable<string> googleDriveRoots, FileSearchIgnoredPathSet ignored, CancellationToken token)
        {
            // A batch is handed out only after a whole folder is read, so it can hold more than
            // ChunkSize records. For example, a folder with many more entries than ChunkSize comes
            // out as one large batch.
            List<FileSearchRecord> batch = new List<FileSearchRecord>();
            Stack<string> stack = new Stack<string>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                // Checked once per folder; on cancellation the batch being filled is dropped, not
                // yielded.
                if (token.IsCancellationRequested)
                {
                    yield break;
                }

                foreach (FileSystemInfo entry in SafeEntries(stack.Pop()))
                {
                    // An excluded folder is neither recorded nor pushed, so its whole subtree is
                    // skipped.
                    if (!IsIndexableLocalPath(entry.FullName, drive, googleDriveRoots, ignored))
                    {
                        continue;
                    }

                    FileSearchRecord record = CreateRecord(entry, drive);
                    // An entry whose record cannot be built is left out, but a folder is still
                    // entered below.
                    if (record != null)
                    {
                        batch.Add(record);
                    }

                    // Reparse points are recorded above but never pushed.
                    if (entry is DirectoryInfo && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        stack.Push(entry.FullName);
                    }
                }

                if (batch.Count >= ChunkSize)
                {
                    yield return batch;
                    batch = new List<FileSearchRecord>();
                }
            }

            // The remainder, smaller than ChunkSize, comes out last; a drive with no indexable
            // entries yields no batch at all.
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        /// <summary>
        /// False for paths not on drive, under a Google Drive folder (indexed as its own source),
        /// ignored, or inside a system or "$" folder at the top of the drive.
        /// </summary>
        public static bool IsIndexableLocalPath(string path, DriveInfo drive, IEnumerable<string> googleDriveRoots, FileSearchIgnoredPathSet ignored)
        {
            if (string.IsNullOrWhiteSpace(path) || drive == null)
            {
                return false;
            }

            string root = drive.RootDirectory.FullName;
            // The root has a trailing separator, such as "C:\", so a path on another drive fails
            // this prefix test.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (ignored != null && ignored.IsIgnored(path))
            {
                return false;
            }

            if (googleDriveRoots != null && googleDriveRoots.Any(driveRoot => IsSameOrBelow(path, driveRoot)))
            {
                return false;
            }

            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Example: root "C:\" and "C:\Program Files\App\x.exe" give relative "Program
            // Files\App\x.exe" and topLevel "Program Files", which is excluded. The root itself
            // gives an empty topLevel and stays indexable.
            string relative = path.Substring(root.Length).TrimStart(separators);
            int separator = relative.IndexOfAny(separators);
            string topLevel = separator < 0 ? relative : relative.Substring(0, separator);
            return topLevel.Length == 0 || (!topLevel.StartsWith("$") && !SystemFolderNames.Contains(topLevel));
        }

        public static bool IsIndexableLocalPath(string path, DriveInfo drive, IEnumerable<string> googleDriveRoots, IEnumerable<string> ignoredPaths)
        {
            // Builds a new ignored set on each call, so callers that test many paths do better
            // with the overload above.
            return IsIndexableLocalPath(path, drive, googleDriveRoots, new FileSearchIgnoredPathSet(ignoredPaths));
        }

        /// <summary>
        /// Same record as the helper service builds; null when the path cannot be read.
        /// </summary>
        public static FileSearchRecord CreateRecord(string path, bool isFolder, DriveInfo drive)
        {
            try
            {
                // The FileInfo or DirectoryInfo constructor throws on a malformed path, which is
                // caught here and returns null.
                return CreateRecord(isFolder ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path), drive);
            }
            catch
            {
                return null;
            }
        }

        private static FileSearchRecord CreateRecord(FileSystemInfo info, DriveInfo drive)
        {
            try
            {
                // Length and the timestamps read the file system, so a file removed since it was
                // listed makes this return null.
                bool isFolder = info is DirectoryInfo;
                string displayName = FileSearchUtilities.GetDisplayName(info.FullName);
                return new FileSearchRecord
                {
                    Id = FileSearchUtilities.CreateStableLocalId(info.FullName),
                    FullPath = info.FullName,
                    DisplayName = displayName,
                    Extension = isFolder ? string.Empty : Path.GetExtension(info.FullName).TrimStart('.').ToLowerInvariant(),
                    NormalizedName = FileSearchUtilities.NormalizeForSearch(displayName),
                    Tokens = string.Join("|", FileSearchUtilities.Tokenize(displayName)),
                    ItemType = isFolder ? FileSearchItemType.Folder : FileSearchItemType.File,
                    Source = GetSource(drive),
                    IsAvailable = true,
                    SizeBytes = isFolder ? 0 : ((FileInfo)info).Length,
                    ModifiedUtc = info.LastWriteTimeUtc,
                    CreatedUtc = info.CreationTimeUtc,
                    VolumeOrAccountId = drive?.Name
                };
            }
            catch
            {
                return null;
            }
        }

        private bool IsIndexedDrive(DriveInfo drive)
        {
            try
            {
                // IsReady and DriveType can throw for a drive that disappears. Any failure counts
                // as not indexed, and network and optical drives never qualify.
                return drive.IsReady &&
                       (drive.DriveType == DriveType.Fixed || (includeRemovableDrives && drive.DriveType == DriveType.Removable));
            }
            catch
            {
                return false;
            }
        }

        private static FileSearchSource GetSource(DriveInfo drive)
        {
            // A null drive counts as LocalFixed.
            return drive?.DriveType == DriveType.Removable ? FileSearchSource.LocalRemovable : FileSearchSource.LocalFixed;
        }

        private static FileSearchRecordChunk CreateChunk(DriveInfo drive, IList<FileSearchRecord> records, bool completed)
        {
            // The drive name, such as "C:\", serves as both scope and name. CompletedUtc is
            // stamped on every chunk, not only on the Completed one.
            return new FileSearchRecordChunk
            {
                Source = GetSource(drive),
                Capability = FileSearchCapability.DirectoryWalkOnly,
                ScopeId = drive.Name,
                Name = drive.Name,
                Records = records,
                Completed = completed,
                CompletedUtc = DateTime.UtcNow
            };
        }

        private static bool IsSameOrBelow(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            // Trailing separators are trimmed so "G:\My Drive\" also matches "G:\My Drive". A
            // separator is added before the prefix test, so "C:\Drive2\a" is not counted as under
            // "C:\Drive".
            string trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return path.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static List<FileSystemInfo> SafeEntries(string folder)
        {
            try
            {
                // Listed inside the try, so an access error while reading skips this folder only.
                return new DirectoryInfo(folder).EnumerateFileSystemInfos().ToList();
            }
            catch
            {
                // An unreadable folder looks empty, so the walk moves on to the next folder on the
                // stack.
                return new List<FileSystemInfo>();
            }
        }
    }
}
