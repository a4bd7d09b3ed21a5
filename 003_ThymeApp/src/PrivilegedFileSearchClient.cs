/*
 * Pulls file metadata and change feeds from a separate privileged helper over a local named pipe.
 * Each public call opens its own connection through Connect, writes one FileSearchPipeRequest,
 * then reads FileSearchPipeResponse messages until one arrives with Completed set, so one
 * connection carries one request and its whole reply stream. The chunk methods are lazy iterators
 * that yield each batch as it arrives. The Try methods block, pass deltas to a callback and turn
 * failures into a false result. A static, lock-guarded cache limits how often the Windows service
 * state is probed, and ToRecord turns wire DTOs into FileSearchRecord values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Thyme.FileSearch.Contracts;

namespace ThymeApp
{
    public class PrivilegedFileSearchClient : IPrivilegedFileSearchClient
    {
        /// <summary>
        /// Guards the two probe fields below; they are static, so every instance of this client
        /// shares one five-second cache of the service state.
        /// </summary>
        private static readonly object ServiceStatusLock = new object();
        /// <summary>
        /// Starts at MinValue so the first call to IsHelperServiceRunning always probes; afterwards
        /// it holds the time before which the cached answer is reused.
        /// </summary>
        private static DateTime nextServiceProbeUtc = DateTime.MinValue;
        /// <summary>
        /// Result of the last probe, returned unchanged while the current time is still before
        /// nextServiceProbeUtc.
        /// </summary>
        private static bool lastServiceRunning;
        /// <summary>
        /// Passed to NamedPipeClientStream.Connect; if the helper does not accept within this many
        /// milliseconds, Connect throws and the calling method either fails or returns false.
        /// </summary>
        private const int ConnectTimeoutMs = 750;

        /// <summary>
        /// The cheap local checks come first, so no pipe is opened for an ineligible drive. After
        /// that the helper must answer a status request and report itself available.
        /// </summary>
        public bool CanEnumerate(DriveInfo drive, bool includeRemovableDrives)
        {
            if (!IsEligibleNtfsDrive(drive, includeRemovableDrives))
            {
                return false;
            }

            return TryGetStatus(out ServiceStatusDto status) && status.IsAvailable;
        }

        /// <summary>
        /// Flattens EnumerateVolumeChunks into single records. It is lazy, so nothing connects
        /// until the caller starts iterating, and stopping early disposes the inner iterator, which
        /// closes its pipe.
        /// </summary>
        public IEnumerable<FileSearchRecord> EnumerateVolume(
            DriveInfo drive,
            bool includeRemovableDrives,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null)
        {
            foreach (FileSearchRecordChunk chunk in EnumerateVolumeChunks(drive, includeRemovableDrives, statusCallback, token, ignoredPaths))
            {
                foreach (FileSearchRecord record in chunk.Records)
                {
                    yield return record;
                }
            }
        }

        /// <summary>
        /// Streams one volume's records from the helper, asking for batches of 512. Because this is
        /// an iterator, nothing runs until the first MoveNext, so eligibility checks, connection
        /// errors and IOExceptions surface during enumeration rather than at the call. The pipe
        /// stays open between yields, and replies are read only as fast as the consumer pulls. A
        /// normal finish ends with an empty chunk marked Completed.
        /// </summary>
        public IEnumerable<FileSearchRecordChunk> EnumerateVolumeChunks(
            DriveInfo drive,
            bool includeRemovableDrives,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null)
        {
            // An ineligible drive yields nothing at all, not even the completed marker chunk.
            if (!IsEligibleNtfsDrive(drive, includeRemovableDrives))
            {
                yield break;
            }

            FileSearchPipeRequest request = new FileSearchPipeRequest
            {
                Command = FileSearchPipeCommand.EnumerateVolume,
                EnumerateVolume = new EnumerateVolumeRequest
                {
                    VolumeRoot = drive.Name,
                    IncludeRemovable = includeRemovableDrives,
                    BatchSize = 512,
                    IgnoredPaths = FileSearchIgnoredPathSet.NormalizePaths(ignoredPaths)
                }
            };

            // Running total of DTOs received, reported through statusCallback. It counts records
            // before ToRecord drops unusable ones, so it can exceed the number of records actually
            // yielded.
            int count = 0;
            using (NamedPipeClientStream pipe = Connect())
            {
                FileSearchPipeSerializer.WriteMessage(pipe, request);
                FileSearchPipeResponse response;
                do
                {
                    // Cancellation is checked only between replies, because the read below takes
                    // no token. A cancel throws OperationCanceledException out of the enumeration.
                    token.ThrowIfCancellationRequested();
                    response = FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(pipe);
                    if (response == null)
                    {
                        // A null reply is treated as a broken stream and ends enumeration with an
                        // exception, not with a silent partial result.
                        throw new IOException("Privileged helper returned an empty response.");
                    }

                    if (!response.Success)
                    {
                        throw new IOException(response.Message ?? response.ErrorCode ?? "Privileged helper enumeration failed.");
                    }

                    // A reply without records still counts toward completion, but it produces no
                    // chunk and no status update.
                    if (response.Records != null && response.Records.Count > 0)
                    {
                        count += response.Records.Count;
                        // Status is raised before the chunk is yielded, so the reported count
                        // already includes the batch the consumer is about to receive. For
                        // example, replies of 512 and then 300 records report 512 and then 812.
                        statusCallback?.Invoke(new FileSearchSourceStatus
                        {
                            Name = drive.Name,
                            Capability = FileSearchCapability.NtfsJournal,
                            IndexedItems = count,
                            IsIndexing = true,
                            Message = "Receiving privileged metadata"
                        });

                        // Source follows the drive type: Removable maps to LocalRemovable and
                        // every other eligible type to LocalFixed. ToRecord returns null for
                        // records without a path, and those are filtered out here.
                        yield return new FileSearchRecordChunk
                        {
                            Source = drive.DriveType == DriveType.Removable ? FileSearchSource.LocalRemovable : FileSearchSource.LocalFixed,
                            Capability = FileSearchCapability.NtfsJournal,
                            ScopeId = drive.Name,
                            Name = drive.Name,
                            Records = response.Records.Select(ToRecord).Where(r => r != null).ToList(),
                            Completed = false,
                            CompletedUtc = DateTime.UtcNow
                        };
                    }
                }
                while (!response.Completed);

                // This marker chunk has no records and Completed set to true. It is yielded only
                // after the helper's completing reply, never when enumeration throws or is
                // abandoned.
                yield return new FileSearchRecordChunk
                {
                    Source = drive.DriveType == DriveType.Removable ? FileSearchSource.LocalRemovable : FileSearchSource.LocalFixed,
                    Capability = FileSearchCapability.NtfsJournal,
                    ScopeId = drive.Name,
                    Name = drive.Name,
                    Completed = true,
                    CompletedUtc = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// Same lazy flattening as EnumerateVolume, applied to the Google Drive mirror chunks.
        /// </summary>
        public IEnumerable<FileSearchRecord> EnumerateGoogleDriveRoot(
            string rootPath,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null)
        {
            foreach (FileSearchRecordChunk chunk in EnumerateGoogleDriveRootChunks(rootPath, statusCallback, token, ignoredPaths))
            {
                foreach (FileSearchRecord record in chunk.Records)
                {
                    yield return record;
                }
            }
        }

        /// <summary>
        /// Works like EnumerateVolumeChunks but for a folder tree. There is no NTFS check, only a
        /// blank-path check, and chunks are tagged as the Drive local mirror with the
        /// FileSystemWatcher capability. Name keeps the caller's rootPath, while ScopeId uses the
        /// normalised form.
        /// </summary>
        public IEnumerable<FileSearchRecordChunk> EnumerateGoogleDriveRootChunks(
            string rootPath,
            Action<FileSearchSourceStatus> statusCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null)
        {
            // A null, empty or whitespace root yields an empty sequence without contacting the
            // helper.
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                yield break;
            }

            FileSearchPipeRequest request = new FileSearchPipeRequest
            {
                Command = FileSearchPipeCommand.EnumerateGoogleDriveRoot,
                EnumerateGoogleDriveRoot = new EnumerateGoogleDriveRootRequest
                {
                    RootPath = rootPath,
                    BatchSize = 512,
                    IgnoredPaths = FileSearchIgnoredPathSet.NormalizePaths(ignoredPaths)
                }
            };

            // The helper stamps every record with the normalised root, and the store stages rows
            // under their own scope, so the chunks carry the same form.
            string scopeId = NormalizeDriveRoot(rootPath);
            // As in the volume scan, this counts received DTOs before null records are filtered.
            int count = 0;
            using (NamedPipeClientStream pipe = Connect())
            {
                FileSearchPipeSerializer.WriteMessage(pipe, request);
                FileSearchPipeResponse response;
                do
                {
                    token.ThrowIfCancellationRequested();
                    response = FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(pipe);
                    if (response == null)
                    {
                        throw new IOException("Privileged helper returned an empty response.");
                    }

                    if (!response.Success)
                    {
                        throw new IOException(response.Message ?? response.ErrorCode ?? "Privileged Google Drive enumeration failed.");
                    }

                    if (response.Records != null && response.Records.Count > 0)
                    {
                        count += response.Records.Count;
                        statusCallback?.Invoke(new FileSearchSourceStatus
                        {
                            Name = rootPath,
                            Capability = FileSearchCapability.FileSystemWatcher,
                            IndexedItems = count,
                            IsIndexing = true,
                            Message = "Receiving Google Drive mirror metadata"
                        });

                        // Every chunk of one scan, including the final marker, carries the same
                        // scopeId. So a root passed with a trailing separator still lands under
                        // the same scope as one without.
                        yield return new FileSearchRecordChunk
                        {
                            Source = FileSearchSource.DriveLocalMirror,
                            Capability = FileSearchCapability.FileSystemWatcher,
                            ScopeId = scopeId,
                            Name = rootPath,
                            Records = response.Records.Select(ToRecord).Where(r => r != null).ToList(),
                            Completed = false,
                            CompletedUtc = DateTime.UtcNow
                        };
                    }
                }
                while (!response.Completed);

                yield return new FileSearchRecordChunk
                {
                    Source = FileSearchSource.DriveLocalMirror,
                    Capability = FileSearchCapability.FileSystemWatcher,
                    ScopeId = scopeId,
                    Name = rootPath,
                    Completed = true,
                    CompletedUtc = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// Returns true only when the service is running, the request succeeds and the reply
        /// carries a status object; status stays null in every failing case. The availability flag
        /// inside status is left to callers such as CanEnumerate.
        /// </summary>
        public bool TryGetStatus(out ServiceStatusDto status)
        {
            status = null;
            // The cached service probe means a stopped or absent helper does not cost a 750 ms
            // connect timeout on every call.
            if (!IsHelperServiceRunning())
            {
                return false;
            }

            try
            {
                FileSearchPipeRequest request = new FileSearchPipeRequest { Command = FileSearchPipeCommand.GetStatus };
                FileSearchPipeResponse response = SendSingleResponseRequest(request);
                status = response?.Status;
                return response != null && response.Success && status != null;
            }
            catch (Exception ex)
            {
                // Connect timeouts and serializer errors are logged and reported as unavailable
                // instead of reaching the caller.
                Log.Warning("[FileSearch] Privileged helper unavailable: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reports whether the helper service is running, probing at most once every five seconds;
        /// between probes every caller gets the cached answer.
        /// </summary>
        private static bool IsHelperServiceRunning()
        {
            lock (ServiceStatusLock)
            {
                // Inside the window, the cached value is returned without touching the registry or
                // the service manager.
                if (DateTime.UtcNow < nextServiceProbeUtc)
                {
                    return lastServiceRunning;
                }

                // The next probe time is set before probing, so even a probe that throws is cached
                // as not running for five seconds.
                nextServiceProbeUtc = DateTime.UtcNow.AddSeconds(5);
                try
                {
                    // The registry check comes first, so ServiceController is never asked about a
                    // service that has no entry.
                    if (!IsHelperServiceInstalled())
                    {
                        lastServiceRunning = false;
                        return false;
                    }

                    using (ServiceController controller = new ServiceController("ThymeFileSearchService"))
                    {
                        lastServiceRunning = controller.Status == ServiceControllerStatus.Running;
                        return lastServiceRunning;
                    }
                }
                catch
                {
                    // Any failure here, such as refused access to the service manager, counts as
                    // not running.
                    lastServiceRunning = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// The service counts as installed when its key exists under the local machine's Services
        /// key; no value inside the key is read.
        /// </summary>
        private static bool IsHelperServiceInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ThymeFileSearchService"))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Blocks on the calling thread while the helper streams USN journal deltas for the volume
        /// starting from lastUsn, calling deltaCallback once per delta in arrival order. It returns
        /// true only after a reply with Completed set. A null or unsuccessful reply returns false,
        /// and any deltas already delivered stay delivered.
        /// </summary>
        public bool TrySubscribeUsnDeltas(
            DriveInfo drive,
            long lastUsn,
            Action<JournalDeltaDto> deltaCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null)
        {
            if (drive == null)
            {
                return false;
            }

            try
            {
                FileSearchPipeRequest request = new FileSearchPipeRequest
                {
                    Command = FileSearchPipeCommand.SubscribeUsnDeltas,
                    SubscribeUsnDeltas = new SubscribeUsnDeltasRequest
                    {
                        VolumeRoot = drive.Name,
                        LastUsn = lastUsn,
                        IgnoredPaths = FileSearchIgnoredPathSet.NormalizePaths(ignoredPaths)
                    }
                };

                using (NamedPipeClientStream pipe = Connect())
                {
                    FileSearchPipeSerializer.WriteMessage(pipe, request);
                    FileSearchPipeResponse response;
                    do
                    {
                        // Cancellation throws here, but the catch below turns it into a logged
                        // false result, so callers see a cancel the same way as a lost helper.
                        token.ThrowIfCancellationRequested();
                        response = FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(pipe);
                        if (response == null || !response.Success)
                        {
                            return false;
                        }

                        // With a null callback the stream is still read to completion and the
                        // deltas are discarded.
                        if (response.Deltas != null && deltaCallback != null)
                        {
                            foreach (JournalDeltaDto delta in response.Deltas)
                            {
                                deltaCallback(delta);
                            }
                        }
                    }
                    while (!response.Completed);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[FileSearch] Privileged USN subscription unavailable for " + drive.Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Like TrySubscribeUsnDeltas, but for folder trees instead of a volume journal; the source
        /// value is sent to the helper as its integer.
        /// </summary>
        public bool TrySubscribePathDeltas(
            IEnumerable<string> rootPaths,
            FileSearchSource source,
            Action<JournalDeltaDto> deltaCallback,
            CancellationToken token,
            IEnumerable<string> ignoredPaths = null)
        {
            // Blank roots are dropped and duplicates are removed ignoring case, keeping the first
            // spelling. For example, C:\Data, c:\data and a single space become just C:\Data.
            List<string> roots = (rootPaths ?? Enumerable.Empty<string>())
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With no usable roots, no connection is made and the result is false.
            if (roots.Count == 0)
            {
                return false;
            }

            try
            {
                FileSearchPipeRequest request = new FileSearchPipeRequest
                {
                    Command = FileSearchPipeCommand.SubscribePathDeltas,
                    SubscribePathDeltas = new SubscribePathDeltasRequest
                    {
                        RootPaths = roots,
                        Source = (int)source,
                        IgnoredPaths = FileSearchIgnoredPathSet.NormalizePaths(ignoredPaths)
                    }
                };

                using (NamedPipeClientStream pipe = Connect())
                {
                    FileSearchPipeSerializer.WriteMessage(pipe, request);
                    FileSearchPipeResponse response;
                    do
                    {
                        token.ThrowIfCancellationRequested();
                        response = FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(pipe);
                        if (response == null || !response.Success)
                        {
                            return false;
                        }

                        if (response.Deltas != null && deltaCallback != null)
                        {
                            foreach (JournalDeltaDto delta in response.Deltas)
                            {
                                deltaCallback(delta);
                            }
                        }
                    }
                    while (!response.Completed);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[FileSearch] Privileged path subscription unavailable: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads journal changes since a checkpoint and reports the position to resume from. next
        /// starts as the input checkpoint and is replaced only on full success, so any false result
        /// leaves the caller with the checkpoint it passed in. reason is null on success; on
        /// failure it is invalid_volume, the helper's error code, helper_unavailable,
        /// journal_read_failed or cancelled.
        /// </summary>
        public bool TryReadJournalChanges(
            DriveInfo drive,
            bool includeRemovable,
            FileSearchJournalCheckpoint checkpoint,
            Action<JournalDeltaDto> apply,
            CancellationToken token,
            IEnumerable<string> ignoredPaths,
            out FileSearchJournalCheckpoint next,
            out string reason)
        {
            next = checkpoint;
            reason = null;
            if (drive == null)
            {
                reason = "invalid_volume";
                return false;
            }

            try
            {
                // JournalId and NextUsn from the checkpoint tell the helper which journal instance
                // to read and where to continue in it.
                FileSearchPipeRequest request = new FileSearchPipeRequest
                {
                    Command = FileSearchPipeCommand.ReadJournalChanges,
                    ReadJournalChanges = new ReadJournalChangesRequest
                    {
                        VolumeRoot = drive.Name,
                        IncludeRemovable = includeRemovable,
                        JournalId = checkpoint.JournalId,
                        StartUsn = checkpoint.NextUsn,
                        IgnoredPaths = FileSearchIgnoredPathSet.NormalizePaths(ignoredPaths)
                    }
                };

                using (NamedPipeClientStream pipe = Connect())
                {
                    FileSearchPipeSerializer.WriteMessage(pipe, request);
                    FileSearchPipeResponse response;
                    do
                    {
                        token.ThrowIfCancellationRequested();
                        response = FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(pipe);
                        if (response == null || !response.Success)
                        {
                            // The helper's own ErrorCode is passed through when present; a missing
                            // reply, or one with no code, becomes helper_unavailable.
                            reason = response?.ErrorCode ?? "helper_unavailable";
                            return false;
                        }

                        // Deltas are applied as they arrive, before the final reply is checked, so
                        // apply may already have run for some changes when the method later
                        // returns false.
                        if (response.Deltas != null && apply != null)
                        {
                            foreach (JournalDeltaDto delta in response.Deltas)
                            {
                                apply(delta);
                            }
                        }
                    }
                    while (!response.Completed);

                    // The final reply carries the position after the last change read.
                    if (response.Journal == null)
                    {
                        reason = "journal_read_failed";
                        return false;
                    }

                    // This is the only place next is replaced; the journal id and position come
                    // from the completing reply.
                    next = new FileSearchJournalCheckpoint { JournalId = response.Journal.JournalId, NextUsn = response.Journal.NextUsn };
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Connection failures give a reason without the "journal_" prefix, so the caller
                // keeps the checkpoint for a later attempt.
                Log.Warning("[FileSearch] Privileged journal read unavailable for " + drive.Name + ": " + ex.Message);
                // Cancellation from the token check is reported as cancelled. Every other
                // exception, including a connect timeout, is reported as helper_unavailable.
                reason = ex is OperationCanceledException ? "cancelled" : "helper_unavailable";
                return false;
            }
        }

        /// <summary>
        /// Opens a pipe, sends one request and reads exactly one reply before closing, for requests
        /// that do not stream. Exceptions propagate to the caller.
        /// </summary>
        private FileSearchPipeResponse SendSingleResponseRequest(FileSearchPipeRequest request)
        {
            using (NamedPipeClientStream pipe = Connect())
            {
                FileSearchPipeSerializer.WriteMessage(pipe, request);
                return FileSearchPipeSerializer.ReadMessage<FileSearchPipeResponse>(pipe);
            }
        }

        /// <summary>
        /// Opens a fresh two-way, synchronous connection to the helper's pipe on the local machine.
        /// Connect waits up to ConnectTimeoutMs and throws on timeout. The stream is disposed
        /// before rethrowing, so a failed attempt leaves no open handle. On success the caller owns
        /// the stream and must dispose it.
        /// </summary>
        private static NamedPipeClientStream Connect()
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(
                ".",
                "Thyme.FileSearch.Service.v1",
                PipeDirection.InOut,
                PipeOptions.None);
            try
            {
                pipe.Connect(ConnectTimeoutMs);
                return pipe;
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Accepts a drive only when it is ready, formatted NTFS (compared ignoring case), and
        /// either fixed or removable with includeRemovableDrives set. A null drive, another file
        /// system, another drive type, or any exception while reading drive properties gives false.
        /// For example, an NTFS USB stick passes only when the flag is true.
        /// </summary>
        private static bool IsEligibleNtfsDrive(DriveInfo drive, bool includeRemovableDrives)
        {
            try
            {
                if (drive == null || !drive.IsReady || !drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return drive.DriveType == DriveType.Fixed ||
                       (includeRemovableDrives && drive.DriveType == DriveType.Removable);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The helper's form of a Drive root: the full path without a trailing separator, except
        /// a drive root ("G:\"), which keeps it. A path that cannot be resolved is only trimmed.
        /// </summary>
        public static string NormalizeDriveRoot(string rootPath)
        {
            try
            {
                // For example, G:\My Drive\ becomes G:\My Drive, while G:\ stays G:\ because it
                // equals its own path root. A null rootPath throws on Trim and falls into the
                // catch, which returns null.
                string full = Path.GetFullPath(rootPath.Trim());
                string driveRoot = Path.GetPathRoot(full);
                return string.Equals(full, driveRoot, StringComparison.OrdinalIgnoreCase)
                    ? driveRoot
                    : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return rootPath?.Trim();
            }
        }

        /// <summary>
        /// Converts a helper DTO to a FileSearchRecord, or returns null when the DTO or its
        /// FullPath is missing; callers filter out the nulls. Integer fields are cast straight to
        /// the enums, so their values must match the enum declaration order.
        /// </summary>
        public static FileSearchRecord ToRecord(FileSearchRecordDto dto)
        {
            if (dto == null || string.IsNullOrEmpty(dto.FullPath))
            {
                return null;
            }

            FileSearchSource source = (FileSearchSource)dto.Source;
            // Local sources get an Id recomputed from FullPath and have ParentPath and
            // NormalizedPath set to null. Any other source value, including an out-of-range
            // integer, keeps the helper's values.
            bool localSource = source == FileSearchSource.LocalFixed ||
                               source == FileSearchSource.LocalRemovable ||
                               source == FileSearchSource.DriveLocalMirror;

            return new FileSearchRecord
            {
                Id = localSource ? FileSearchUtilities.CreateStableLocalId(dto.FullPath) : dto.Id,
                FullPath = dto.FullPath,
                DisplayName = dto.DisplayName,
                ParentPath = localSource ? null : dto.ParentPath,
                Extension = dto.Extension,
                NormalizedName = dto.NormalizedName,
                NormalizedPath = localSource ? null : dto.NormalizedPath,
                Tokens = dto.Tokens,
                ItemType = (FileSearchItemType)dto.ItemType,
                Source = source,
                IsAvailable = dto.IsAvailable,
                SizeBytes = dto.SizeBytes,
                ModifiedUtc = dto.ModifiedUtc,
                CreatedUtc = dto.CreatedUtc,
                VolumeOrAccountId = dto.VolumeOrAccountId,
                DriveResourceId = dto.DriveResourceId
            };
        }
    }
}
