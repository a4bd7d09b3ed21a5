/*
 * Reads every file and directory entry of an NTFS volume through the FSCTL_ENUM_USN_DATA control
 * code and turns them into search records with full paths. The volume is drained into a dictionary
 * keyed by file reference number before any record is yielded, and the handle is closed before
 * paths are built. Each path is rebuilt by following parent reference numbers up to the volume
 * root, with one cache of directory paths shared across the pass. Ignored paths and entries whose
 * top-level name starts with '$' are left out.
 */
using Thyme.FileSearch.Contracts;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace Thyme.FileSearch.Service
{
    internal class PrivilegedMftEnumerator
    {
        private const uint GenericRead = 0x80000000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint OpenExisting = 3;
        private const uint FsctlEnumUsnData = 0x000900B3;
        /// <summary>
        /// One megabyte of output per DeviceIoControl call; the loop keeps asking until the volume
        /// reports end of data.
        /// </summary>
        private const int BufferSize = 1024 * 1024;
        private const int ErrorHandleEof = 38;
        private const int MaxPathDepth = 512;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            byte[] lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// Mirrors the native MFT_ENUM_DATA_V0 layout; StartFileReferenceNumber is advanced after
        /// each call so the next call resumes where the last batch ended.
        /// </summary>
        private struct MftEnumData
        {
            public ulong StartFileReferenceNumber;
            public long LowUsn;
            public long HighUsn;
        }

        /// <summary>
        /// Materializes the lazy sequence, so the whole volume is read and resolved before this
        /// returns.
        /// </summary>
        public IList<FileSearchRecordDto> Enumerate(DriveInfo drive, CancellationToken token, IEnumerable<string> ignoredPaths = null)
        {
            return new List<FileSearchRecordDto>(EnumerateRecords(drive, token, ignoredPaths));
        }

        public IEnumerable<FileSearchRecordDto> EnumerateRecords(DriveInfo drive, CancellationToken token, IEnumerable<string> ignoredPaths = null)
        {
            Dictionary<ulong, RawMftRecord> records = new Dictionary<ulong, RawMftRecord>();
            // Drive name "C:\" becomes the device path \\.\C:, which opens the volume itself and
            // not its root directory.
            string volumePath = @"\\.\" + drive.Name.TrimEnd('\\');
            FileSearchIgnoredPathSet ignoredPathSet = new Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet(ignoredPaths);

            using (SafeFileHandle handle = CreateFile(volumePath, GenericRead, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new IOException("Unable to open privileged volume handle for " + drive.Name + ".");

                // LowUsn 0 and HighUsn long.MaxValue request every record regardless of its last
                // change.
                MftEnumData input = new MftEnumData { StartFileReferenceNumber = 0, LowUsn = 0, HighUsn = long.MaxValue };
                int inputSize = Marshal.SizeOf(typeof(MftEnumData));
                IntPtr inputPtr = Marshal.AllocHGlobal(inputSize);
                byte[] output = new byte[BufferSize];
                try
                {
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // Rewritten each pass because StartFileReferenceNumber changes between
                        // calls.
                        Marshal.StructureToPtr(input, inputPtr, false);
                        uint returned;
                        bool ok = DeviceIoControl(handle, FsctlEnumUsnData, inputPtr, (uint)inputSize, output, (uint)output.Length, out returned, IntPtr.Zero);
                        if (!ok)
                        {
                            int error = Marshal.GetLastWin32Error();
                            // ERROR_HANDLE_EOF marks the end of the enumeration, not a failure.
                            if (error == ErrorHandleEof) break;
                            throw new Win32Exception(error, "FSCTL_ENUM_USN_DATA failed for " + drive.Name + ".");
                        }
                        // The first 8 bytes of output hold the reference number to resume from and
                        // the rest is a run of variable-length records, so 8 or fewer bytes means
                        // no records came back.
                        if (returned <= 8) break;

                        input.StartFileReferenceNumber = BitConverter.ToUInt64(output, 0);
                        int offset = 8;
                        while (offset < returned)
                        {
                            uint recordLength = BitConverter.ToUInt32(output, offset);
                            // A zero length would loop forever and a length past the returned
                            // count would read stale buffer bytes, so either ends this batch.
                            if (recordLength == 0 || offset + recordLength > returned) break;
                            RawMftRecord record = ParseRecord(output, offset);
                            if (!string.IsNullOrEmpty(record.Name))
                                records[record.FileReferenceNumber] = record;
                            offset += (int)recordLength;
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(inputPtr); }
            }

            foreach (FileSearchRecordDto record in BuildPathRecords(records, drive, token, ignoredPathSet))
                yield return record;
        }

        /// <summary>
        /// Reads fields at USN_RECORD_V2 offsets: file and parent reference numbers at 8 and 16,
        /// attributes at 52, name byte length and offset at 56 and 58. The name is UTF-16, so the
        /// byte length goes straight to Encoding.Unicode; bit 0x10 is the directory attribute.
        /// </summary>
        private static RawMftRecord ParseRecord(byte[] buffer, int offset)
        {
            ulong fileReferenceNumber = BitConverter.ToUInt64(buffer, offset + 8);
            ulong parentFileReferenceNumber = BitConverter.ToUInt64(buffer, offset + 16);
            uint attributes = BitConverter.ToUInt32(buffer, offset + 52);
            ushort nameLength = BitConverter.ToUInt16(buffer, offset + 56);
            ushort nameOffset = BitConverter.ToUInt16(buffer, offset + 58);
            string name = System.Text.Encoding.Unicode.GetString(buffer, offset + nameOffset, nameLength);
            bool isDirectory = (attributes & 0x00000010) == 0x00000010;
            return new RawMftRecord
            {
                FileReferenceNumber = fileReferenceNumber,
                ParentFileReferenceNumber = parentFileReferenceNumber,
                Name = name,
                IsDirectory = isDirectory
            };
        }

        private static IEnumerable<FileSearchRecordDto> BuildPathRecords(Dictionary<ulong, RawMftRecord> rawRecords, DriveInfo drive, CancellationToken token, FileSearchIgnoredPathSet ignoredPathSet)
        {
            Dictionary<ulong, string> pathCache = new Dictionary<ulong, string>();
            foreach (RawMftRecord record in rawRecords.Values)
            {
                token.ThrowIfCancellationRequested();
                string root = drive.Name.TrimEnd('\\');
                string path = ResolvePath(record, rawRecords, pathCache, root, 0);
                // Skips unresolved paths and the volume root itself: with root "C:" the root
                // resolves to "C:\", whose length equals root.Length + 1.
                if (string.IsNullOrEmpty(path) || path.Length <= root.Length + 1) continue;
                // Tests the first character after "C:\", so a top-level '$' entry and its whole
                // subtree, such as C:\$Recycle.Bin\..., are dropped.
                if (path[root.Length + 1] == '$') continue;
                if (ignoredPathSet != null && ignoredPathSet.IsIgnored(path)) continue;
                FileSearchRecordDto fileRecord = PrivilegedRecordFactory.CreateRecord(path, record.IsDirectory, drive);
                if (fileRecord != null) yield return fileRecord;
            }
        }

        /// <summary>
        /// Climbs from a record through its parents; with root "C:", file b.txt in directory a
        /// under the root resolves "C:\", then "C:\a", then "C:\a\b.txt". Only directory paths are
        /// cached, since only directories are looked up as parents.
        /// </summary>
        private static string ResolvePath(RawMftRecord record, Dictionary<ulong, RawMftRecord> rawRecords, Dictionary<ulong, string> pathCache, string root, int depth)
        {
            // Caps the climb at 512 parents, so a reference cycle or a very deep chain returns
            // null and drops the record instead of overflowing the stack.
            if (depth > MaxPathDepth) return null;
            string cached;
            if (pathCache.TryGetValue(record.FileReferenceNumber, out cached)) return cached;
            // A record that is its own parent is treated as the volume root.
            if (record.ParentFileReferenceNumber == record.FileReferenceNumber)
            {
                pathCache[record.FileReferenceNumber] = root + "\\";
                return root + "\\";
            }
            RawMftRecord parent;
            // When the parent was not collected, the entry is placed directly under the root.
            if (!rawRecords.TryGetValue(record.ParentFileReferenceNumber, out parent))
            {
                string path = root + "\\" + record.Name;
                if (record.IsDirectory) pathCache[record.FileReferenceNumber] = path;
                return path;
            }
            string parentPath = ResolvePath(parent, rawRecords, pathCache, root, depth + 1);
            if (parentPath == null) return null;
            string fullPath = Path.Combine(parentPath, record.Name);
            if (record.IsDirectory) pathCache[record.FileReferenceNumber] = fullPath;
            return fullPath;
        }

        /// <summary>
        /// Calls are compiled out unless DEBUG is defined; sizes are whole megabytes by integer
        /// division, and any exception is swallowed so logging cannot break indexing.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void LogMemory(string phase, string source, int indexedCount)
        {
            try
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    ServiceLog.Info("[FileSearch][Memory] phase=" + phase + "; source=" + (source ?? string.Empty) +
                        "; indexed=" + indexedCount.ToString() + "; private_mb=" + (process.PrivateMemorySize64 / 1024L / 1024L).ToString() +
                        "; working_mb=" + (process.WorkingSet64 / 1024L / 1024L).ToString() + "; gc_heap_mb=" + (GC.GetTotalMemory(false) / 1024L / 1024L).ToString());
                }
            }
            catch { }
        }

        private struct RawMftRecord
        {
            public ulong FileReferenceNumber;
            public ulong ParentFileReferenceNumber;
            public string Name;
            public bool IsDirectory;
        }
    }
}
