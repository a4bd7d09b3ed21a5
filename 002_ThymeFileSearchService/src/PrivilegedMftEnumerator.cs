/*
 * Reads the NTFS change-journal enumeration of a whole volume through a raw volume handle and
 * FSCTL_ENUM_USN_DATA. For each entry it collects the reference number, parent reference, name and
 * directory flag. Only after the volume is read to the end and the handle is closed are full paths
 * rebuilt by following parent references. Directory paths are cached along the way, and each path
 * becomes a search record. The volume root, top-level names starting with '$' and ignored paths
 * are left out.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Thyme.FileSearch.Contracts;

namespace Thyme.FileSearch.Service;

internal sealed class PrivilegedMftEnumerator
{
    private const uint GenericRead = 0x80000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;
    /// <summary>
    /// Control code that enumerates the file entries of an NTFS volume, filling one output buffer
    /// per call.
    /// </summary>
    private const uint FsctlEnumUsnData = 0x000900B3;
    /// <summary>
    /// Output of up to 1 MiB per call, so a large volume is read in fewer calls.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    private const int ErrorHandleEof = 38;
    /// <summary>
    /// Bounds the parent chain followed by ResolvePath, which also stops a reference cycle from
    /// recursing without end.
    /// </summary>
    private const int MaxPathDepth = 512;

    [SuppressMessage("Security", "CA5392:Use DefaultDllImportSearchPaths attribute for P/Invokes", Justification = "Windows volume APIs are system-owned.")]
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    [SuppressMessage("Security", "CA5392:Use DefaultDllImportSearchPaths attribute for P/Invokes", Justification = "Windows volume APIs are system-owned.")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        nint lpInBuffer,
        uint nInBufferSize,
        byte[] lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        nint lpOverlapped);

    /// <summary>
    /// Input for FSCTL_ENUM_USN_DATA, laid out sequentially so it marshals to the native
    /// three-field form; the USN range limits which entries are returned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MftEnumData
    {
        public ulong StartFileReferenceNumber;
        public long LowUsn;
        public long HighUsn;
    }

    internal struct RawMftRecord
    {
        public ulong FileReferenceNumber;
        public ulong ParentFileReferenceNumber;
        public string Name;
        public bool IsDirectory;
    }

    /// <summary>
    /// Materializes the whole enumeration, so all records are built before this returns.
    /// </summary>
    public IList<FileSearchRecordDto> Enumerate(
        DriveInfo drive,
        CancellationToken token,
        IEnumerable<string>? ignoredPaths = null)
    {
        return new List<FileSearchRecordDto>(EnumerateRecords(drive, token, ignoredPaths));
    }

    /// <summary>
    /// An iterator: the volume is opened only on the first advance, and every raw entry is held in
    /// memory, keyed by reference number, before the first record is yielded.
    /// </summary>
    public IEnumerable<FileSearchRecordDto> EnumerateRecords(
        DriveInfo drive,
        CancellationToken token,
        IEnumerable<string>? ignoredPaths = null)
    {
        var rawRecords = new Dictionary<ulong, RawMftRecord>();
        var ignoredPathSet = new FileSearchIgnoredPathSet(ignoredPaths);
        using (var handle = OpenVolume(drive))
        {
            // Starting at reference 0 with the full USN range asks for every entry from the
            // beginning.
            var enumData = new MftEnumData
            {
                StartFileReferenceNumber = 0,
                LowUsn = 0,
                HighUsn = long.MaxValue
            };

            var inputSize = Marshal.SizeOf(typeof(MftEnumData));
            // The unmanaged input is freed in the finally below; it is rewritten on each pass
            // because the start reference advances.
            var inputBuffer = Marshal.AllocHGlobal(inputSize);
            var outputBuffer = new byte[BufferSize];

            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    Marshal.StructureToPtr(enumData, inputBuffer, false);
                    if (!DeviceIoControl(
                            handle,
                            FsctlEnumUsnData,
                            inputBuffer,
                            (uint)inputSize,
                            outputBuffer,
                            (uint)outputBuffer.Length,
                            out var bytesReturned,
                            0))
                    {
                        var error = Marshal.GetLastWin32Error();
                        // ERROR_HANDLE_EOF means the enumeration has passed the last entry, which
                        // is the normal end of the loop.
                        if (error == ErrorHandleEof)
                        {
                            break;
                        }

                        throw new Win32Exception(error, "FSCTL_ENUM_USN_DATA failed for " + drive.Name + ".");
                    }

                    // The first 8 bytes hold the reference number to resume from, so a reply of 8
                    // bytes or fewer carries no entries.
                    if (bytesReturned <= 8)
                    {
                        break;
                    }

                    enumData.StartFileReferenceNumber = BitConverter.ToUInt64(outputBuffer, 0);
                    var offset = 8;
                    while (offset < bytesReturned)
                    {
                        // Each entry begins with its own length; a zero length, or one running
                        // past the returned data, stops parsing this buffer rather than reading
                        // beyond it or looping forever.
                        var recordLength = BitConverter.ToUInt32(outputBuffer, offset);
                        if (recordLength == 0 || offset + recordLength > bytesReturned)
                        {
                            break;
                        }

                        var raw = ParseRecord(outputBuffer, offset);
                        if (!string.IsNullOrEmpty(raw.Name))
                        {
                            // A later entry with the same reference number replaces an earlier
                            // one; entries with no name are dropped.
                            rawRecords[raw.FileReferenceNumber] = raw;
                        }

                        offset += (int)recordLength;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(inputBuffer);
            }
        }

        foreach (var record in BuildPathRecords(rawRecords, drive, token, ignoredPathSet))
        {
            yield return record;
        }
    }

    /// <summary>
    /// Turns "C:\" into the device path "\\.\C:" and opens it shared for reading and writing so
    /// that other users of the volume are not shut out; an invalid handle is disposed and reported
    /// as an IOException.
    /// </summary>
    internal static SafeFileHandle OpenVolume(DriveInfo drive, uint access = GenericRead)
    {
        var handle = CreateFile(
            @"\\.\" + drive.Name.TrimEnd('\\'),
            access,
            FileShareRead | FileShareWrite,
            0,
            OpenExisting,
            0,
            0);

        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new IOException("Unable to open privileged volume handle for " + drive.Name + ".");
        }

        return handle;
    }

    /// <summary>
    /// Reads fields at USN_RECORD_V2 offsets, relative to the entry start: reference number at 8,
    /// parent at 16, attributes at 52, name length in bytes at 56 and name offset at 58; attribute
    /// bit 0x10 marks a directory.
    /// </summary>
    internal static RawMftRecord ParseRecord(byte[] buffer, int offset)
    {
        var fileReferenceNumber = BitConverter.ToUInt64(buffer, offset + 8);
        var parentFileReferenceNumber = BitConverter.ToUInt64(buffer, offset + 16);
        var fileAttributes = BitConverter.ToUInt32(buffer, offset + 52);
        var nameLength = BitConverter.ToUInt16(buffer, offset + 56);
        var nameOffset = BitConverter.ToUInt16(buffer, offset + 58);
        var name = Encoding.Unicode.GetString(buffer, offset + nameOffset, nameLength);

        return new RawMftRecord
        {
            FileReferenceNumber = fileReferenceNumber,
            ParentFileReferenceNumber = parentFileReferenceNumber,
            Name = name,
            IsDirectory = (fileAttributes & 0x10) == 0x10
        };
    }

    /// <summary>
    /// Skips the volume root, whose path "C:\" is no longer than root plus one character, and
    /// anything whose top-level name starts with '$'. With root "C:", the path "C:\$Extend\x" is
    /// dropped because index 3 holds '$'.
    /// </summary>
    private static IEnumerable<FileSearchRecordDto> BuildPathRecords(
        Dictionary<ulong, RawMftRecord> rawRecords,
        DriveInfo drive,
        CancellationToken token,
        FileSearchIgnoredPathSet ignoredPathSet)
    {
        var pathCache = new Dictionary<ulong, string>();
        foreach (var raw in rawRecords.Values)
        {
            token.ThrowIfCancellationRequested();
            var root = drive.Name.TrimEnd('\\');
            var path = ResolvePath(raw, rawRecords, pathCache, root, 0);
            if (string.IsNullOrEmpty(path) || path.Length <= root.Length + 1 || path[root.Length + 1] == '$')
            {
                continue;
            }

            if (ignoredPathSet is not null && ignoredPathSet.IsIgnored(path))
            {
                continue;
            }

            // These records use the factory's default source and scope.
            var record = PrivilegedRecordFactory.CreateRecord(path, raw.IsDirectory, drive);
            if (record is not null)
            {
                yield return record;
            }
        }
    }

    /// <summary>
    /// Builds a path recursively from parent references with memoization; only directories are
    /// cached, since only they can be parents.
    /// </summary>
    private static string? ResolvePath(
        RawMftRecord record,
        Dictionary<ulong, RawMftRecord> rawRecords,
        Dictionary<ulong, string> pathCache,
        string root,
        int depth)
    {
        if (depth > MaxPathDepth)
        {
            return null;
        }

        if (pathCache.TryGetValue(record.FileReferenceNumber, out var cached))
        {
            return cached;
        }

        // An entry that is its own parent is treated as the volume root and maps to "C:\".
        if (record.ParentFileReferenceNumber == record.FileReferenceNumber)
        {
            pathCache[record.FileReferenceNumber] = root + "\\";
            return root + "\\";
        }

        // When the parent was never collected, the entry is placed directly under the root, as in
        // "C:\name".
        if (!rawRecords.TryGetValue(record.ParentFileReferenceNumber, out var parent))
        {
            var fallbackPath = root + "\\" + record.Name;
            if (record.IsDirectory)
            {
                pathCache[record.FileReferenceNumber] = fallbackPath;
            }

            return fallbackPath;
        }

        // For example, file "b.txt" under "Docs", whose parent is the self-parented root, resolves
        // "C:\" first, then "C:\Docs", then "C:\Docs\b.txt". A null from the depth limit passes
        // upward, so the whole chain is dropped.
        var parentPath = ResolvePath(parent, rawRecords, pathCache, root, depth + 1);
        if (parentPath is null)
        {
            return null;
        }

        var path = Path.Combine(parentPath, record.Name);
        if (record.IsDirectory)
        {
            pathCache[record.FileReferenceNumber] = path;
        }

        return path;
    }

    /// <summary>
    /// Call sites are compiled in only when DEBUG is defined. Sizes are whole MiB from integer
    /// division, and any failure is swallowed so that logging cannot disturb the caller.
    /// </summary>
    [Conditional("DEBUG")]
    private static void LogMemory(string phase, string? source, int indexedCount)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            ServiceLog.Info(
                "[FileSearch][Memory] phase=" + phase +
                "; source=" + (source ?? string.Empty) +
                "; indexed=" + indexedCount +
                "; private_mb=" + (process.PrivateMemorySize64 / 1024 / 1024) +
                "; working_mb=" + (process.WorkingSet64 / 1024 / 1024) +
                "; gc_heap_mb=" + (GC.GetTotalMemory(false) / 1024 / 1024));
        }
        catch
        {
        }
    }
}
