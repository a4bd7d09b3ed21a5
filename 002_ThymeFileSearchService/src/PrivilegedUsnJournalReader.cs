/*
 * Reads NTFS change-journal records since a saved position and turns them into upsert or delete
 * deltas for the search index. ReadChanges checks the saved id and range against a fresh query,
 * and ReadRecords feeds each version-2 record into a UsnChangeSet keyed by file reference. The
 * change set rebuilds full paths by walking parent references, first through links seen in the
 * journal, then through MFT lookups on the same open volume handle. Each path is then checked
 * against the live file system: missing ones become deletes, present ones fresh records. Unusable
 * positions and oversized change sets raise UsnJournalException with a code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Thyme.FileSearch.Contracts;

namespace Thyme.FileSearch.Service;

/// <summary>A read of the change journal is not interpretable (id mismatch, wrapped past our position, ...).</summary>
internal class UsnJournalException : Exception
{
    /// <summary>
    /// Codes carried in ErrorCode: Query raises Unavailable, ReadChanges raises IdChanged,
    /// ReadChanges and ReadRecords raise Wrapped, and the change set raises TooManyChanges.
    /// </summary>
    public const string Unavailable = "journal_unavailable";
    public const string IdChanged = "journal_id_changed";
    public const string Wrapped = "journal_wrapped";
    public const string TooManyChanges = "journal_too_many_changes";

    public UsnJournalException(string errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}

/// <summary>MFT link key: the folder record a name is a child of, and the name itself.</summary>
internal readonly record struct UsnLink(ulong Parent, string Name);

/// <summary>
/// The net change of one read of the journal, grouped by file reference number: the last record of an
/// entry carries its current name and parent. A 200000 bound caps the memory of one change set.
/// </summary>
internal sealed class UsnChangeSet
{
    /// <summary>
    /// Bounds both the distinct file references taken in Add and the paths collected in
    /// ChangedPaths; going past either throws TooManyChanges.
    /// </summary>
    internal const int MaxChangedPaths = 200000;
    /// <summary>
    /// A PathsOf result over 64 paths for one record, checked after each of its links, throws
    /// TooManyChanges.
    /// </summary>
    private const int MaxPathsPerEntry = 64;
    /// <summary>
    /// Parent chains deeper than this are cut like a cycle and add no path.
    /// </summary>
    private const int MaxPathDepth = 512;

    private readonly string root;
    private readonly FileSearchIgnoredPathSet ignoredPathSet;
    private readonly Func<ulong, UsnLink?> lookup;
    /// <summary>
    /// Journal records keyed by file reference; each Entry keeps every distinct link seen, with the
    /// current one last.
    /// </summary>
    private readonly Dictionary<ulong, Entry> entries = new();
    /// <summary>
    /// Memo of resolved paths for parent records, filled only by complete resolutions.
    /// </summary>
    private readonly Dictionary<ulong, List<string>> folderPaths = new();
    /// <summary>
    /// References on the current resolution stack; meeting one again means a cycle.
    /// </summary>
    private readonly HashSet<ulong> resolving = new();
    /// <summary>
    /// Running count of cut branches, compared before and after a resolution to tell whether its
    /// result is complete.
    /// </summary>
    private int loopsCut;

    public UsnChangeSet(string root, FileSearchIgnoredPathSet ignoredPathSet, Func<ulong, UsnLink?> lookup)
    {
        this.root = root;
        this.ignoredPathSet = ignoredPathSet ?? FileSearchIgnoredPathSet.Empty;
        this.lookup = lookup;
    }

    public int Count => entries.Count;

    public void Add(ulong fileReference, ulong parentReference, string? name, bool isDirectory)
    {
        // A record without a name creates no entry and counts toward no bound.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        if (!entries.TryGetValue(fileReference, out var entry))
        {
            // Only a new reference counts toward the bound; more records for a known reference
            // never throw here.
            if (entries.Count >= MaxChangedPaths)
            {
                throw TooManyChanges();
            }

            entries[fileReference] = entry = new Entry();
        }

        // The last record read decides the directory flag.
        entry.IsDirectory = isDirectory;

        // The current link of a record is its last name. A link repeated right after itself is recorded
        // once; an earlier identical link is moved to the end.
        var link = new UsnLink(parentReference, name);
        if (entry.Links.Count > 0 && entry.Links[^1] == link)
        {
            return;
        }

        // Example: links A, B, then A again leave [B, A], so A is the current link and B still
        // yields the old path.
        entry.Links.Remove(link);
        entry.Links.Add(link);
    }

    /// <summary>Deltas for every changed path: existing paths upserted with a fresh record, deleted or renamed away paths tombstoned.</summary>
    public IEnumerable<JournalDeltaDto> ToDeltas(DriveInfo drive, CancellationToken token)
    {
        // Runs lazily: paths and MFT lookups are resolved only as the caller enumerates, so the
        // volume handle behind the lookup has to stay open until enumeration ends.
        foreach (var path in ChangedPaths(token))
        {
            token.ThrowIfCancellationRequested();

            // Existence is checked now, not taken from the journal: a path under an old name or
            // deleted since reads as missing and becomes a delete keyed by the same id
            // CreateRecord would give it.
            var isFolder = Directory.Exists(path);
            if (!isFolder && !File.Exists(path))
            {
                yield return new JournalDeltaDto
                {
                    Kind = JournalDeltaKind.Delete,
                    RecordId = PrivilegedRecordFactory.CreateRecordId(path)
                };
                continue;
            }

            var record = PrivilegedRecordFactory.CreateRecord(path, isFolder, drive);
            // A null record means reading the metadata failed, so that path gets no delta this
            // time.
            if (record is not null)
            {
                yield return new JournalDeltaDto { Kind = JournalDeltaKind.Upsert, Record = record };
            }
        }
    }

    internal ICollection<string> ChangedPaths(CancellationToken token)
    {
        // Case-insensitive keys merge paths that differ only in letter case, so each path yields
        // one delta.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in entries)
        {
            token.ThrowIfCancellationRequested();

            // Depth 0 keeps the entry's own paths out of the memo; they cover every link seen, so
            // an old name still yields its old path.
            var entryPaths = PathsOf(pair.Key, 0);
            // True once at least one of the entry's paths passes the root, $ and ignore filters in
            // AddPath.
            var partChanged = false;
            foreach (var path in entryPaths)
            {
                partChanged |= AddPath(paths, path);
            }

            // A renamed directory also changed the paths of everything below it, under each of its links.
            if (pair.Value.IsDirectory && pair.Value.Links.Count >= 2)
            {
                if (partChanged)
                {
                    // Only paths that still exist are walked, and each descendant's suffix is
                    // re-rooted under every link path. Example: a folder renamed from C:\a to C:\b
                    // gives C:\a and C:\b; walking C:\b finds C:\b\x, adding C:\a\x (later a
                    // delete) and C:\b\x (later an upsert).
                    foreach (var outerToInner in entryPaths)
                    {
                        if (Directory.Exists(outerToInner))
                        {
                            // The walk itself ignores nothing; AddPath applies the ignore set to
                            // each re-rooted path.
                            foreach (var innerToFileSystem in PrivilegedPathDeltaWatcher.EnumerateSubtree(
                                outerToInner, FileSearchIgnoredPathSet.Empty, () => token.IsCancellationRequested))
                            {
                                foreach (var recordToInner in entryPaths)
                                {
                                    AddPath(paths, recordToInner + innerToFileSystem[outerToInner.Length..]);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Values rather than keys: a later add with different casing replaces the stored spelling.
        return paths.Values;
    }

    /// <summary>
    /// Root is the drive name without its backslash, such as C:, so index root.Length + 1 is the
    /// first character below the volume root. C:\$Recycle.Bin is dropped while C:\a\$x is kept, and
    /// C:\ itself is dropped by the length test. Returns true for any kept path, even one already
    /// present.
    /// </summary>
    private bool AddPath(Dictionary<string, string> paths, string path)
    {
        // Top-level system entries ($Recycle.Bin, $Extend, ...) and ignored paths are skipped.
        if (path.Length <= root.Length + 1 || path[root.Length + 1] == '$' || ignoredPathSet.IsIgnored(path))
        {
            return false;
        }

        paths[path] = path;
        // The count is checked after insertion, so re-adding a known path never trips the bound.
        if (paths.Count > MaxChangedPaths)
        {
            throw TooManyChanges();
        }

        return true;
    }

    /// <summary>
    /// All paths a file record is reachable under, resolved through its links up to the volume root.
    /// Link cycles a corrupted volume may contain are cut.
    /// </summary>
    private List<string> PathsOf(ulong fileReference, int depth)
    {
        // A memo hit returns the shared list itself; ChangedPaths only reads it.
        if (folderPaths.TryGetValue(fileReference, out var known))
        {
            return known;
        }

        var result = new List<string>();
        // Too deep or already on the stack: the empty result and the raised count mark this branch
        // as cut.
        if (depth > MaxPathDepth || !resolving.Add(fileReference))
        {
            loopsCut++;
            return result;
        }

        // If the count is unchanged after the links are walked, no branch under this record was
        // cut.
        var loops = loopsCut;
        foreach (var link in LinksOf(fileReference))
        {
            if (link.Parent == fileReference)
            {
                // The MFT root is its own parent: the volume root.
                result.Add(root);
                continue;
            }

            // Each parent path is joined with this link's name. Example: 100 links to (50, x), 50
            // gets (5, docs) from the MFT, and 5 is its own parent, so 5 gives C:, 50 gives
            // C:\docs and 100 gives C:\docs\x.
            foreach (var parent in PathsOf(link.Parent, depth + 1))
            {
                result.Add(parent + "\\" + link.Name);
            }

            if (result.Count > MaxPathsPerEntry)
            {
                throw TooManyChanges();
            }
        }

        // Leaving the stack lets a sibling branch reach this record again without being taken as a
        // cycle.
        resolving.Remove(fileReference);
        // A result shortened by a cut stays uncached, because a later route may resolve the same
        // record fully.
        if (depth > 0 && loopsCut == loops)
        {
            folderPaths[fileReference] = result;
        }

        return result;
    }

    /// <summary>
    /// Journal links come first, so a parent renamed in the same read gives its children paths
    /// under both old and new names. Otherwise the MFT gives only the current link, and an unknown
    /// reference gives no link and so no path.
    /// </summary>
    private IList<UsnLink> LinksOf(ulong fileReference)
    {
        if (entries.TryGetValue(fileReference, out var entry))
        {
            return entry.Links;
        }

        var link = lookup(fileReference);
        return link is null ? Array.Empty<UsnLink>() : new[] { link.Value };
    }

    private static UsnJournalException TooManyChanges()
        => new(UsnJournalException.TooManyChanges, "Too many changes since the saved journal position.");

    private sealed class Entry
    {
        public bool IsDirectory;
        public readonly List<UsnLink> Links = new(1);
    }
}

/// <summary>
/// Reads the change journal of a volume (FSCTL_READ_USN_JOURNAL) and turns the changes into deltas.
/// Folder paths of the records are resolved from the MFT (FSCTL_ENUM_USN_DATA).
/// </summary>
internal class PrivilegedUsnJournalReader
{
    private const uint FsctlQueryUsnJournal = 0x000900F4;
    internal const uint FsctlReadUsnJournal = 0x000900BB;
    private const uint FsctlEnumUsnData = 0x000900B3;
    private const int ErrorInvalidParameter = 0x57;
    private const int ErrorJournalEntryDeleted = 0x47D;
    private const uint ReasonMask = 0x13307; // Data overwrite/extend/truncation, create, delete, renames, hard links
    /// <summary>
    /// Output buffer of each journal read; the outer loop in ReadRecords continues from the next
    /// USN it reports.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// Records shorter than this end parsing of a buffer.
    /// </summary>
    private const int RecordHeaderSize = 60;
    /// <summary>
    /// ReadChanges requires this reference to resolve to itself as parent before it resolves any
    /// path.
    /// </summary>
    private const ulong RootFileReference = 0x0005000000000005UL;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        Microsoft.Win32.SafeHandles.SafeFileHandle hDevice,
        uint dwIoControlCode,
        byte[]? lpInBuffer,
        uint nInBufferSize,
        byte[] lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        IntPtr lpOverlapped);

    /// <summary>
    /// The id and next USN returned here are the pair ReadChanges takes back as journalId and
    /// startUsn.
    /// </summary>
    public JournalPositionDto QueryPosition(DriveInfo drive)
    {
        using var volume = PrivilegedMftEnumerator.OpenVolume(drive);
        var data = Query(volume);
        return new JournalPositionDto { JournalId = data.Id, NextUsn = data.NextUsn };
    }

    /// <param name="ignoredPaths">Folders whose changes are skipped.</param>
    /// <param name="emit">Called with every delta while the volume is still open.</param>
    public JournalPositionDto ReadChanges(
        DriveInfo drive,
        long journalId,
        long startUsn,
        IEnumerable<string> ignoredPaths,
        CancellationToken token,
        Action<JournalDeltaDto> emit)
    {
        using var volume = PrivilegedMftEnumerator.OpenVolume(drive);

        var journal = Query(volume);
        // Both checks run before any record is read, so a bad saved position throws before any
        // delta is emitted.
        if (journal.Id != journalId)
        {
            throw new UsnJournalException(
                UsnJournalException.IdChanged,
                "The change journal of " + drive.Name + " was recreated since the saved position.");
        }

        // Both bounds are inclusive; a start equal to NextUsn reads no records and returns the
        // same position.
        if (startUsn < journal.FirstUsn || startUsn > journal.NextUsn)
        {
            throw new UsnJournalException(
                UsnJournalException.Wrapped,
                "The saved position " + startUsn + " is outside the journal of " + drive.Name + " ("
                + journal.FirstUsn + " to " + journal.NextUsn + ").");
        }

        // Resolving the root first proves MFT lookups work on this handle; without it every path
        // could come out empty.
        var root = LookupLink(volume, RootFileReference);
        if (root is null || root.Value.Parent != RootFileReference)
        {
            throw new IOException("Unable to resolve folders from the MFT of " + drive.Name + ".");
        }

        // Root is the drive name without its trailing backslash, such as C:. The lookup closure
        // captures the open volume, which is why every delta is emitted before the using
        // declaration disposes it.
        var changes = new UsnChangeSet(
            drive.Name.TrimEnd('\\'),
            new FileSearchIgnoredPathSet(ignoredPaths),
            reference => LookupLink(volume, reference));
        var nextUsn = ReadRecords(volume, journal, startUsn, changes, token);

        foreach (var delta in changes.ToDeltas(drive, token))
        {
            emit(delta);
        }

        // The returned position is the USN after the last batch read, paired with the id the reads
        // were checked against.
        return new JournalPositionDto { JournalId = journal.Id, NextUsn = nextUsn };
    }

    internal struct JournalData
    {
        public long Id;
        public long FirstUsn;
        public long NextUsn;
    }

    internal static JournalData Query(Microsoft.Win32.SafeHandles.SafeFileHandle volume)
    {
        var buffer = new byte[56];
        if (!DeviceIoControl(volume, FsctlQueryUsnJournal, null, 0, buffer, (uint)buffer.Length, out _, IntPtr.Zero))
        {
            throw new UsnJournalException(
                UsnJournalException.Unavailable,
                "The volume has no active change journal (" + new Win32Exception(Marshal.GetLastWin32Error()).Message + ").");
        }

        // Fields are read at fixed offsets: id at 0, next USN at 16, and the larger of the values
        // at 8 and 24 as the lowest readable USN.
        return new JournalData
        {
            Id = BitConverter.ToInt64(buffer, 0),
            FirstUsn = Math.Max(BitConverter.ToInt64(buffer, 8), BitConverter.ToInt64(buffer, 24)),
            NextUsn = BitConverter.ToInt64(buffer, 16)
        };
    }

    /// <summary>Feeds the net change of [startUsn..journal.NextUsn) into the change set.</summary>
    internal static long ReadRecords(
        Microsoft.Win32.SafeHandles.SafeFileHandle volume,
        JournalData journal,
        long startUsn,
        UsnChangeSet changes,
        CancellationToken token,
        uint controlCode = FsctlReadUsnJournal)
    {
        // Request layout: start USN at 0 (rewritten each pass), reason mask at 8, journal id at
        // 32, and the minimum and maximum major record version at 40 and 42, both 2. All other
        // bytes stay zero.
        var request = new byte[48];
        BitConverter.TryWriteBytes(request.AsSpan(8), ReasonMask);
        BitConverter.TryWriteBytes(request.AsSpan(32), journal.Id);
        BitConverter.TryWriteBytes(request.AsSpan(40), (ushort)2);
        BitConverter.TryWriteBytes(request.AsSpan(42), (ushort)2);

        var buffer = new byte[BufferSize];
        uint returned;
        // Stops at the NextUsn from the query, so records appended during the read are left for a
        // later call.
        while (startUsn < journal.NextUsn)
        {
            token.ThrowIfCancellationRequested();
            BitConverter.TryWriteBytes(request.AsSpan(0), startUsn);

            if (!DeviceIoControl(volume, controlCode, request, (uint)request.Length, buffer, (uint)buffer.Length, out returned, IntPtr.Zero))
            {
                var error = Marshal.GetLastWin32Error();
                // Both errors mean the start position can no longer be read, so they get the same
                // Wrapped code as the range check in ReadChanges.
                if (error is ErrorJournalEntryDeleted or ErrorInvalidParameter)
                {
                    throw new UsnJournalException(
                        UsnJournalException.Wrapped,
                        "The saved journal position " + startUsn + " can no longer be read (error " + error + ").");
                }

                throw new Win32Exception(error, "Reading the change journal failed.");
            }

            // Fewer than 8 bytes do not even hold the next-USN header, so reading ends.
            if (returned < 8)
            {
                break;
            }

            // The first 8 bytes give the USN to continue from; records start at offset 8, each
            // beginning with its total length.
            var lastUsn = BitConverter.ToInt64(buffer, 0);
            var offset = 8;
            while (offset + RecordHeaderSize <= returned)
            {
                var length = BitConverter.ToUInt32(buffer, offset);
                // A length below the header size or past the returned bytes ends this buffer; the
                // outer loop still continues from lastUsn.
                if (length < RecordHeaderSize || offset + length > returned)
                {
                    break;
                }

                // Only major version 2 records are parsed, matching the version range in the
                // request.
                if (BitConverter.ToUInt16(buffer, offset + 4) == 2)
                {
                    var changed = PrivilegedMftEnumerator.ParseRecord(buffer, offset);
                    changes.Add(changed.FileReferenceNumber, changed.ParentFileReferenceNumber, changed.Name, changed.IsDirectory);
                }

                offset += (int)length;
            }

            // No progress would return the same batch again, so reading stops instead of looping.
            if (lastUsn <= startUsn)
            {
                break;
            }

            startUsn = lastUsn;
        }

        return startUsn;
    }

    /// <summary>The current link of a file record, from the MFT: parent record and final name.</summary>
    private static UsnLink? LookupLink(Microsoft.Win32.SafeHandles.SafeFileHandle volume, ulong fileReference)
    {
        // Enumeration starts at the given reference with an upper USN bound of long.MaxValue; the
        // first record returned can belong to a later reference, which the check below turns into
        // null.
        var request = new byte[24];
        BitConverter.TryWriteBytes(request.AsSpan(0), fileReference);
        BitConverter.TryWriteBytes(request.AsSpan(16), long.MaxValue);

        var buffer = new byte[1024];
        if (!DeviceIoControl(volume, FsctlEnumUsnData, request, (uint)request.Length, buffer, (uint)buffer.Length, out var returned, IntPtr.Zero)
            || returned < 8 + RecordHeaderSize)
        {
            // A failed call or too little output for one record header means no link is reported.
            return null;
        }

        var record = PrivilegedMftEnumerator.ParseRecord(buffer, 8);
        return record.FileReferenceNumber == fileReference
            ? new UsnLink(record.ParentFileReferenceNumber, record.Name)
            : null;
    }
}
