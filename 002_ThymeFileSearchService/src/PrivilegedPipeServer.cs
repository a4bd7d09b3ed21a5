/*
 * Runs a named-pipe server that takes one request per connection, checks that it uses protocol
 * version 1, and passes it by command to a handler. Each handler writes zero or more
 * Completed=false responses and then a Completed=true response or an error. Long-running handlers
 * register a cancellation source under the request id in activeRequests, so a CancelEnumeration
 * request on another connection can stop them. Handlers record per-source progress under
 * statusLock, and every status snapshot is built from those records. Start must be called before
 * any client can connect, and Dispose cancels the listener and every active request.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using Thyme.FileSearch.Contracts;

namespace Thyme.FileSearch.Service
{
    internal class PrivilegedPipeServer : IDisposable
    {
        /// <summary>
        /// Each request's cancellation source is linked to this one, so cancelling it during
        /// Dispose also cancels every running handler.
        /// </summary>
        private readonly CancellationTokenSource shutdownCts = new CancellationTokenSource();
        /// <summary>
        /// Maps RequestId to the linked source of the running request. TryRegisterRequest adds the
        /// entry, and each handler's finally block removes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> activeRequests = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Guards both sourceStatuses and lastJournalReadUtc, which are touched from many client
        /// tasks at once.
        /// </summary>
        private readonly object statusLock = new object();
        /// <summary>
        /// Holds one entry per source name. SetSourceStatus changes entries in place and never
        /// removes them, and CreateStatus copies them out.
        /// </summary>
        private readonly List<SourceStatusDto> sourceStatuses = new List<SourceStatusDto>();
        /// <summary>
        /// Holds the time of the last journal read for each drive name, compared without case, and
        /// is used only to limit how often catch-up summaries are logged.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastJournalReadUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A subscription with no deltas still writes an empty "Heartbeat" batch once this much
        /// time has passed since its last write.
        /// </summary>
        private static readonly TimeSpan SubscriptionHeartbeatInterval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// A journal read logs its summary only if the previous read of the same drive was more
        /// than this long ago.
        /// </summary>
        private static readonly TimeSpan JournalReadLogGap = TimeSpan.FromMinutes(5);
        private Task listenTask;
        /// <summary>
        /// Incremented and decremented with Interlocked around each volume or Google Drive
        /// enumeration, so a value above zero means at least one is running.
        /// </summary>
        private int indexingCount;

        public void Start()
        {
            // LongRunning asks for a dedicated thread because ListenLoop blocks while it polls for
            // connections. If shutdown is already cancelled, the task never starts.
            listenTask = Task.Factory.StartNew(ListenLoop, shutdownCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Dispose()
        {
            // Cancelling shutdown first makes ListenLoop see the flag at its next 250 ms poll and
            // stop accepting connections.
            shutdownCts.Cancel();
            // Each active request's source is also cancelled directly, so streaming handlers stop
            // at their next token check.
            foreach (CancellationTokenSource request in activeRequests.Values)
            {
                request.Cancel();
            }
            try
            {
                if (listenTask != null)
                {
                    // Waits at most two seconds for the listener. Any exception from the wait is
                    // swallowed so that Dispose always goes on to release the source.
                    listenTask.Wait(TimeSpan.FromSeconds(2));
                }
            }
            catch
            {
            }

            shutdownCts.Dispose();
        }

        /// <summary>
        /// Creates a fresh pipe instance for each connection, waits for a client, hands the
        /// connected instance to its own task, and loops. The loop ends when shutdown is requested
        /// or an ObjectDisposedException is thrown.
        /// </summary>
        private void ListenLoop()
        {
            ServiceLog.Info("Pipe server listening on Thyme.FileSearch.Service.v1.");
            while (!shutdownCts.IsCancellationRequested)
            {
                try
                {
                    NamedPipeServerStream pipe = CreatePipe();
                    try
                    {
                        // The begin/end pattern takes no cancellation token, so the loop below
                        // polls the wait handle every 250 ms and checks for shutdown between
                        // waits.
                        IAsyncResult connectionResult = pipe.BeginWaitForConnection(null, null);
                        while (!connectionResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(250)))
                        {
                            if (shutdownCts.IsCancellationRequested)
                            {
                                // The unconnected instance is disposed here because no task owns
                                // it yet.
                                pipe.Dispose();
                                return;
                            }
                        }
                        pipe.EndWaitForConnection(connectionResult);
                        // The task now owns the pipe. The using block disposes it once the single
                        // request has been handled, which closes the connection for the client.
                        Task.Factory.StartNew(() =>
                        {
                            using (NamedPipeServerStream client = pipe)
                            {
                                HandleClient(client);
                            }
                        }, shutdownCts.Token);
                    }
                    catch
                    {
                        // Runs only while this loop still owns the pipe. The exception is rethrown
                        // so the outer handlers below decide whether to log it or stop.
                        pipe.Dispose();
                        throw;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // A disposed object ends the loop for good instead of retrying.
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures are logged only when not shutting down, and then the loop
                    // creates a new pipe and keeps listening.
                    if (!shutdownCts.IsCancellationRequested)
                    {
                        ServiceLog.Exception(ex, "Pipe listener failed.");
                    }
                }
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            // MaxAllowedServerInstances lets several clients be served at once, because a new
            // instance is created as soon as each one connects. Asynchronous options are needed
            // for BeginWaitForConnection. Both buffers are 64 KB.
            return NamedPipeServerStreamAcl.Create(
                "Thyme.FileSearch.Service.v1",
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                65536,
                65536,
                CreatePipeSecurity());
        }

        /// <summary>
        /// LocalSystem and Administrators get full control of the pipe. Authenticated users get
        /// only ReadWrite, which lets them connect and exchange messages but not change the pipe's
        /// access rules or ownership.
        /// </summary>
        private static PipeSecurity CreatePipeSecurity()
        {
            PipeSecurity security = new PipeSecurity();
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(administrators, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(authenticatedUsers, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Reads exactly one request and answers it on the same stream. Errors are only logged, so
        /// a client whose request fails mid-stream may get no final response.
        /// </summary>
        private void HandleClient(NamedPipeServerStream pipe)
        {
            try
            {
                FileSearchPipeRequest request = FileSearchPipeSerializer.ReadMessage<FileSearchPipeRequest>(pipe);
                // Returning false means the request was null or an error has already been written,
                // so nothing more is sent.
                if (!ValidateRequestVersion(request, pipe))
                {
                    return;
                }

                switch (request.Command)
                {
                    case FileSearchPipeCommand.GetStatus:
                    // Ping and GetStatus both get a single completed response with the current
                    // status snapshot.
                    case FileSearchPipeCommand.Ping:
                        SendStatus(pipe, request, "Ready");
                        break;
                    case FileSearchPipeCommand.EnumerateVolume:
                        HandleEnumerateVolume(pipe, request);
                        break;
                    case FileSearchPipeCommand.CancelEnumeration:
                        HandleCancel(pipe, request);
                        break;
                    case FileSearchPipeCommand.SubscribeUsnDeltas:
                        HandleSubscribeUsnDeltas(pipe, request);
                        break;
                    case FileSearchPipeCommand.EnumerateGoogleDriveRoot:
                        HandleEnumerateGoogleDriveRoot(pipe, request);
                        break;
                    case FileSearchPipeCommand.SubscribePathDeltas:
                        HandleSubscribePathDeltas(pipe, request);
                        break;
                    case FileSearchPipeCommand.ReadJournalChanges:
                        HandleReadJournalChanges(pipe, request);
                        break;
                    default:
                        SendError(pipe, request, "unsupported_command", "Unsupported command.");
                        break;
                }
            }
            catch (Exception ex)
            {
                ServiceLog.Exception(ex, "Pipe request failed.");
            }
        }

        private bool ValidateRequestVersion(FileSearchPipeRequest request, Stream pipe)
        {
            // A null request has no RequestId to echo, so nothing is written back.
            if (request == null)
            {
                return false;
            }

            // Only version 1 is accepted. For example, version 2 gets a protocol_mismatch error
            // carrying the client's request id.
            if (request.ProtocolVersion == 1)
            {
                return true;
            }

            SendError(pipe, request, "protocol_mismatch", "Unsupported protocol version.");
            return false;
        }

        private void HandleEnumerateVolume(Stream pipe, FileSearchPipeRequest request)
        {
            EnumerateVolumeRequest payload = request.EnumerateVolume;
            if (payload == null)
            {
                SendError(pipe, request, "missing_payload", "EnumerateVolume payload is required.");
                return;
            }

            DriveInfo drive;
            string error;
            // On failure, drive may still hold a resolved drive, and the error text is both sent
            // to the client and recorded as the source status.
            if (!ServiceVolumeValidator.TryGetNtfsDrive(payload.VolumeRoot, payload.IncludeRemovable, out drive, out error))
            {
                SendError(pipe, request, "invalid_volume", error);
                // The status key is the resolved drive name when one exists and otherwise the root
                // the client sent, such as a path that could not be resolved.
                SetSourceStatus(drive == null ? payload.VolumeRoot : drive.Name, "Unavailable", 0, false, error);
                return;
            }

            // Clamps the batch size to 64..4096, with 0 or a negative value meaning 512. For
            // example, 10 becomes 64, 10000 becomes 4096, and 1000 stays 1000.
            int batchSize = Math.Max(64, Math.Min(payload.BatchSize <= 0 ? 512 : payload.BatchSize, 4096));
            CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCts.Token);
            // If the id is already active, TryRegisterRequest has disposed linkedCts and sent
            // duplicate_request, so nothing else may touch it here.
            if (!TryRegisterRequest(pipe, request, linkedCts))
            {
                return;
            }

            try
            {
                // Incremented inside the try so the finally block always undoes it once, whatever
                // way the method exits.
                Interlocked.Increment(ref indexingCount);
                SetSourceStatus(drive.Name, "NtfsJournal", 0, true, "Enumerating privileged MFT metadata");
                ServiceLog.Info("Starting privileged enumeration for " + drive.Name + ".");

                int totalSent = 0;
                List<FileSearchRecordDto> batch = new List<FileSearchRecordDto>(batchSize);
                PrivilegedMftEnumerator enumerator = new PrivilegedMftEnumerator();
                IEnumerable<FileSearchRecordDto> records = enumerator.EnumerateRecords(drive, linkedCts.Token, payload.IgnoredPaths);
                // Records are pulled lazily from the enumerator. A full batch is written before
                // more records are read, so memory stays bounded by one batch.
                foreach (FileSearchRecordDto record in records)
                {
                    linkedCts.Token.ThrowIfCancellationRequested();
                    batch.Add(record);
                    // For example, 1300 records with a batch size of 512 produce two full batches
                    // here and a final batch of 276 below, so totalSent is 1300.
                    if (batch.Count >= batchSize)
                    {
                        totalSent += batch.Count;
                        SetSourceStatus(drive.Name, "NtfsJournal", totalSent, true, "Streaming metadata");
                        FileSearchPipeResponse response = new FileSearchPipeResponse
                        {
                            RequestId = request.RequestId,
                            Completed = false,
                            Message = "Metadata batch",
                            Records = batch
                        };
                        FileSearchPipeSerializer.WriteMessage(pipe, response);
                        // A new list is allocated instead of clearing the old one, so the list
                        // already given to the sent response is never changed.
                        batch = new List<FileSearchRecordDto>(batchSize);
                    }
                }

                if (batch.Count > 0)
                {
                    // Checks cancellation again so a cancel that arrived during the last pull does
                    // not still send the remaining records.
                    linkedCts.Token.ThrowIfCancellationRequested();
                    totalSent += batch.Count;
                    SetSourceStatus(drive.Name, "NtfsJournal", totalSent, true, "Streaming metadata");
                    FileSearchPipeResponse response = new FileSearchPipeResponse
                    {
                        RequestId = request.RequestId,
                        Completed = false,
                        Message = "Metadata batch",
                        Records = batch
                    };
                    FileSearchPipeSerializer.WriteMessage(pipe, response);
                }

                // The completed response follows the last batch, so the client can treat
                // Completed=true as the end of the record stream.
                SetSourceStatus(drive.Name, "NtfsJournal", totalSent, false, "Ready");
                FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
                {
                    RequestId = request.RequestId,
                    Completed = true,
                    Message = "Completed privileged MFT enumeration",
                    Status = CreateStatus()
                });
                ServiceLog.Info("Completed privileged enumeration for " + drive.Name + " with " + totalSent + " records.");
                // The large enumeration has just released its batches, so a full compacting
                // collection runs after success. The cancel and error paths skip it.
                CompactManagedMemory();
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancelled enumeration resets the source's count to 0. The client also gets a
                // "cancelled" error on this same connection.
                SetSourceStatus(drive.Name, "NtfsJournal", 0, false, "Enumeration cancelled");
                SendError(pipe, request, "cancelled", "Enumeration cancelled.");
                return;
            }
            catch (Exception ex)
            {
                SetSourceStatus(drive.Name, "Unavailable", 0, false, ex.Message);
                ServiceLog.Exception(ex, "Privileged enumeration failed for " + drive.Name + ".");
                SendError(pipe, request, "enumeration_failed", ex.Message);
                return;
            }
            finally
            {
                Interlocked.Decrement(ref indexingCount);
                CancellationTokenSource ignored;
                // Removing the entry allows the same RequestId to be registered again and stops
                // later cancel requests from reaching a disposed source.
                activeRequests.TryRemove(request.RequestId, out ignored);
                linkedCts.Dispose();
            }
        }

        /// <summary>
        /// With PositionOnly set, returns only the journal's current position. Otherwise it streams
        /// changes after StartUsn in batches of 512 and ends with a Completed=true response
        /// carrying the position to resume from. This handler does not touch indexingCount or the
        /// source statuses.
        /// </summary>
        internal void HandleReadJournalChanges(Stream pipe, FileSearchPipeRequest request)
        {
            ReadJournalChangesRequest payload = request.ReadJournalChanges;
            if (payload == null)
            {
                SendError(pipe, request, "missing_payload", "ReadJournalChanges payload is required.");
                return;
            }

            DriveInfo drive;
            string error;
            if (!ServiceVolumeValidator.TryGetNtfsDrive(payload.VolumeRoot, payload.IncludeRemovable, out drive, out error))
            {
                SendError(pipe, request, "invalid_volume", error);
                return;
            }

            // StartUsn is checked only when changes are actually read, so a position-only request
            // may carry any value.
            if (!payload.PositionOnly && payload.StartUsn < 0)
            {
                SendError(pipe, request, "invalid_request", "StartUsn must not be negative.");
                return;
            }

            CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCts.Token);
            if (!TryRegisterRequest(pipe, request, linkedCts))
            {
                return;
            }

            try
            {
                PrivilegedUsnJournalReader reader = new PrivilegedUsnJournalReader();
                JournalPositionDto position;
                if (payload.PositionOnly)
                {
                    position = reader.QueryPosition(drive);
                }
                else
                {
                    int upserts = 0;
                    int deletes = 0;
                    List<JournalDeltaDto> batch = new List<JournalDeltaDto>(512);
                    // The delegate replaces the captured batch variable itself, so the per-delta
                    // callback below always adds to the new list after a send.
                    Action sendBatch = delegate
                    {
                        FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
                        {
                            RequestId = request.RequestId,
                            Completed = false,
                            Message = "Journal change batch",
                            Deltas = batch
                        });
                        batch = new List<JournalDeltaDto>(512);
                    };
                    // The reader calls the callback once per delta. Deletes and every other kind
                    // are counted separately only for the summary log line.
                    position = reader.ReadChanges(drive, payload.JournalId, payload.StartUsn, payload.IgnoredPaths, linkedCts.Token, delegate(JournalDeltaDto delta)
                    {
                        if (delta.Kind == JournalDeltaKind.Delete)
                        {
                            deletes++;
                        }
                        else
                        {
                            upserts++;
                        }
                        batch.Add(delta);
                        if (batch.Count >= 512)
                        {
                            sendBatch();
                        }
                    });

                    // Sends the remainder left after the last full batch. For example, 1100 deltas
                    // go out as 512, 512 and then 76 here.
                    if (batch.Count > 0)
                    {
                        sendBatch();
                    }

                    bool logDetails;
                    lock (statusLock)
                    {
                        DateTime lastLogUtc;
                        // Logs when the drive has never been read or its previous read is more
                        // than five minutes old. The timestamp is updated on every read, so a
                        // drive polled every four minutes logs only its first read.
                        logDetails = !lastJournalReadUtc.TryGetValue(drive.Name, out lastLogUtc)
                            || DateTime.UtcNow - lastLogUtc > JournalReadLogGap;
                        lastJournalReadUtc[drive.Name] = DateTime.UtcNow;
                    }

                    if (logDetails)
                    {
                        ServiceLog.Info("Journal catch-up for " + drive.Name + " from USN " + payload.StartUsn
                            + " to " + position.NextUsn + ": " + upserts + " upserts, "
                            + deletes + " deletes.");
                    }
                }

                // Both modes end with this response, whose Journal field gives the client the
                // position for its next catch-up request.
                FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
                {
                    RequestId = request.RequestId,
                    Completed = true,
                    Message = "Journal position",
                    Journal = position
                });
                return;
            }
            catch (UsnJournalException ex)
            {
                // A refusal from the journal reader is logged as information, and its own error
                // code is passed to the client unchanged.
                ServiceLog.Info("Journal catch-up refused for " + drive.Name + " (" + ex.ErrorCode + "): " + ex.Message);
                SendError(pipe, request, ex.ErrorCode, ex.Message);
                return;
            }
            catch (OperationCanceledException)
            {
                // Unlike the enumeration handlers, a cancelled journal read records no source
                // status and only sends the error.
                SendError(pipe, request, "cancelled", "Journal read cancelled.");
                return;
            }
            catch (Exception ex)
            {
                ServiceLog.Exception(ex, "Journal read failed for " + drive.Name + ".");
                SendError(pipe, request, "journal_read_failed", ex.Message);
                return;
            }
            finally
            {
                CancellationTokenSource ignored;
                activeRequests.TryRemove(request.RequestId, out ignored);
                linkedCts.Dispose();
            }
        }

        private void HandleEnumerateGoogleDriveRoot(NamedPipeServerStream pipe, FileSearchPipeRequest request)
        {
            // Impersonate the connecting user so folder and file reads
            // honour that user's access rights even though the service runs privileged.
            try
            {
                // RunAsClient runs the delegate on this thread under the pipe client's identity
                // and reverts afterwards. The inner handler catches its own failures, so this
                // catch mostly sees failures of the impersonation itself.
                pipe.RunAsClient(new PipeStreamImpersonationWorker(
                    delegate
                    {
                        HandleEnumerateGoogleDriveRootAsClient(pipe, request);
                    }));
            }
            catch (Exception ex)
            {
                ServiceLog.Exception(ex, "Google Drive mirror enumeration impersonation failed.");
                SendError(pipe, request, "impersonation_failed", ex.Message);
            }
        }

        /// <summary>
        /// Follows the same batching, cancellation and status pattern as the volume enumeration,
        /// but over a normalized Google Drive mirror root and with "FileSystemWatcher" as the
        /// capability. It is meant to run while impersonating the client.
        /// </summary>
        private void HandleEnumerateGoogleDriveRootAsClient(Stream pipe, FileSearchPipeRequest request)
        {
            EnumerateGoogleDriveRootRequest payload = request.EnumerateGoogleDriveRoot;
            if (payload == null)
            {
                SendError(pipe, request, "missing_payload", "EnumerateGoogleDriveRoot payload is required.");
                return;
            }

            string normalizedRoot;
            string error;
            if (!PrivilegedGoogleDriveRootIndexer.TryNormalizeRoot(payload.RootPath, out normalizedRoot, out error))
            {
                SendError(pipe, request, "invalid_root", error);
                // On an invalid root, the status is keyed by the raw path the client sent, because
                // no normalized form exists.
                SetSourceStatus(payload.RootPath, "Unavailable", 0, false, error);
                return;
            }

            // Uses the same clamp as volume enumeration, so 0 gives 512 and values are kept within
            // 64..4096.
            int batchSize = Math.Max(64, Math.Min(payload.BatchSize <= 0 ? 512 : payload.BatchSize, 4096));
            CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCts.Token);
            if (!TryRegisterRequest(pipe, request, linkedCts))
            {
                return;
            }

            try
            {
                Interlocked.Increment(ref indexingCount);
                SetSourceStatus(normalizedRoot, "FileSystemWatcher", 0, true, "Enumerating Google Drive mirror");
                ServiceLog.Info("Starting Google Drive mirror enumeration for " + normalizedRoot + ".");

                int totalSent = 0;
                List<FileSearchRecordDto> batch = new List<FileSearchRecordDto>(batchSize);
                PrivilegedGoogleDriveRootIndexer indexer = new PrivilegedGoogleDriveRootIndexer();
                IEnumerable<FileSearchRecordDto> records = indexer.EnumerateRecords(normalizedRoot, linkedCts.Token, payload.IgnoredPaths);
                foreach (FileSearchRecordDto record in records)
                {
                    linkedCts.Token.ThrowIfCancellationRequested();
                    batch.Add(record);
                    if (batch.Count >= batchSize)
                    {
                        totalSent += batch.Count;
                        SetSourceStatus(normalizedRoot, "FileSystemWatcher", totalSent, true, "Streaming Google Drive metadata");
                        FileSearchPipeResponse response = new FileSearchPipeResponse
                        {
                            RequestId = request.RequestId,
                            Completed = false,
                            Message = "Google Drive metadata batch",
                            Records = batch
                        };
                        FileSearchPipeSerializer.WriteMessage(pipe, response);
                        batch = new List<FileSearchRecordDto>(batchSize);
                    }
                }

                if (batch.Count > 0)
                {
                    linkedCts.Token.ThrowIfCancellationRequested();
                    totalSent += batch.Count;
                    SetSourceStatus(normalizedRoot, "FileSystemWatcher", totalSent, true, "Streaming Google Drive metadata");
                    FileSearchPipeResponse response = new FileSearchPipeResponse
                    {
                        RequestId = request.RequestId,
                        Completed = false,
                        Message = "Google Drive metadata batch",
                        Records = batch
                    };
                    FileSearchPipeSerializer.WriteMessage(pipe, response);
                }

                // Folders the indexer could not read do not fail the run. For example, three
                // skipped folders give "Ready; skipped 3 inaccessible folder reads", which becomes
                // both the status message and the final response message.
                string finalMessage = indexer.InaccessibleDirectories == 0
                    ? "Ready"
                    : "Ready; skipped " + indexer.InaccessibleDirectories + " inaccessible folder reads";
                SetSourceStatus(normalizedRoot, "FileSystemWatcher", totalSent, false, finalMessage);
                FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
                {
                    RequestId = request.RequestId,
                    Completed = true,
                    Message = finalMessage,
                    Status = CreateStatus()
                });
                ServiceLog.Info("Completed Google Drive mirror enumeration for " + normalizedRoot + " with " + totalSent + " records.");
                CompactManagedMemory();
                return;
            }
            catch (OperationCanceledException)
            {
                SetSourceStatus(normalizedRoot, "FileSystemWatcher", 0, false, "Enumeration cancelled");
                SendError(pipe, request, "cancelled", "Enumeration cancelled.");
                return;
            }
            catch (Exception ex)
            {
                SetSourceStatus(normalizedRoot, "Unavailable", 0, false, ex.Message);
                ServiceLog.Exception(ex, "Google Drive mirror enumeration failed for " + normalizedRoot + ".");
                SendError(pipe, request, "enumeration_failed", ex.Message);
                return;
            }
            finally
            {
                Interlocked.Decrement(ref indexingCount);
                CancellationTokenSource ignored;
                activeRequests.TryRemove(request.RequestId, out ignored);
                linkedCts.Dispose();
            }
        }

        /// <summary>
        /// The cancel request carries the same RequestId as the running request, so it must arrive
        /// on a different connection. Cancel only signals the token and does not wait for the
        /// handler to stop.
        /// </summary>
        private void HandleCancel(Stream pipe, FileSearchPipeRequest request)
        {
            CancellationTokenSource source;
            if (activeRequests.TryGetValue(request.RequestId, out source))
            {
                // The running handler then ends on its own connection. Enumerations and journal
                // reads send a "cancelled" error there, while subscriptions end without a final
                // response.
                source.Cancel();
                FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
                {
                    RequestId = request.RequestId,
                    Completed = true,
                    Message = "Cancellation requested",
                    Status = CreateStatus()
                });
            }
            else
            {
                // An unknown or already finished id gets not_found, including when the cancel
                // arrives just after the request completed.
                SendError(pipe, request, "not_found", "No active request matched the cancellation id.");
            }
        }

        /// <summary>
        /// Sets up live updates for a whole drive by watching its top-level folders with filesystem
        /// watchers, not with a journal. A missing payload leaves an empty root, and any exception,
        /// including one from building the DriveInfo, becomes subscription_failed.
        /// </summary>
        private void HandleSubscribeUsnDeltas(Stream pipe, FileSearchPipeRequest request)
        {
            string rootPath = request.SubscribeUsnDeltas == null ? string.Empty : request.SubscribeUsnDeltas.VolumeRoot;
            try
            {
                DriveInfo drive = new DriveInfo(rootPath);
                if (!drive.IsReady)
                {
                    SendError(pipe, request, "invalid_volume", "Volume is not ready.");
                    return;
                }

                // Source 1 marks removable drives and 0 all others. The value is passed to the
                // watcher with each root.
                int source = drive.DriveType == DriveType.Removable ? 1 : 0;
                // Only top-level folders are watched, minus system folders and ignored paths, so
                // files that sit directly in the drive root are not covered.
                List<string> watchRoots = GetIndexableLocalWatchRoots(drive, request.SubscribeUsnDeltas == null ? null : request.SubscribeUsnDeltas.IgnoredPaths);
                if (watchRoots.Count == 0)
                {
                    SendError(pipe, request, "watcher_unavailable", "No indexable local watch roots were found.");
                    return;
                }

                // Records a status under the drive name. The shared subscription code below also
                // records one entry per watched folder.
                SetSourceStatus(drive.Name, "FileSystemWatcher", 0, false, "Live updates active");
                HandlePathDeltaSubscription(pipe, request, watchRoots, source, "FileSystemWatcher",
                    request.SubscribeUsnDeltas == null ? null : request.SubscribeUsnDeltas.IgnoredPaths);
            }
            catch (Exception ex)
            {
                SetSourceStatus(rootPath, "Unavailable", 0, false, ex.Message);
                SendError(pipe, request, "subscription_failed", ex.Message);
            }
        }

        private void HandleSubscribePathDeltas(NamedPipeServerStream pipe, FileSearchPipeRequest request)
        {
            SubscribePathDeltasRequest payload = request.SubscribePathDeltas;
            if (payload == null || payload.RootPaths == null || payload.RootPaths.Count == 0)
            {
                SendError(pipe, request, "missing_payload", "SubscribePathDeltas payload is required.");
                return;
            }

            // Source 2 marks Google Drive mirror folders, which are watched under the client's
            // identity. Any other source value is watched with the service's own account.
            if (payload.Source == 2)
            {
                // Impersonate to watch Google Drive mirror directories with the connecting user's access rights.
                try
                {
                    pipe.RunAsClient(new PipeStreamImpersonationWorker(
                        delegate
                        {
                            HandlePathDeltaSubscription(pipe, request, payload.RootPaths, payload.Source, "FileSystemWatcher", payload.IgnoredPaths);
                        }));
                }
                catch (Exception ex)
                {
                    ServiceLog.Exception(ex, "Google Drive live update impersonation failed.");
                    SendError(pipe, request, "impersonation_failed", ex.Message);
                }
                // Returns here so a Google Drive subscription never falls through to the
                // unimpersonated call below.
                return;
            }

            HandlePathDeltaSubscription(pipe, request, payload.RootPaths, payload.Source, "FileSystemWatcher", payload.IgnoredPaths);
        }

        /// <summary>
        /// Long-lived handler shared by both subscription commands. It normalizes the roots, starts
        /// watchers, confirms with one Completed=false message, and then streams delta batches or
        /// heartbeats until cancellation, watcher overflow or a broken pipe. It sends no
        /// Completed=true response on success.
        /// </summary>
        private void HandlePathDeltaSubscription(
            Stream pipe,
            FileSearchPipeRequest request,
            IEnumerable<string> roots,
            int source,
            string capability,
            IEnumerable<string> ignoredPaths = null)
        {
            FileSearchIgnoredPathSet ignored = new FileSearchIgnoredPathSet(ignoredPaths);
            List<string> normalizedRoots = new List<string>();
            foreach (string root in roots ?? new string[0])
            {
                string normalizedRoot;
                string error;
                // Every root goes through the Google Drive indexer's normalization regardless of
                // source. Roots that fail to normalize or are ignored are dropped without a
                // per-root error.
                if (PrivilegedGoogleDriveRootIndexer.TryNormalizeRoot(root, out normalizedRoot, out error) && !ignored.IsIgnored(normalizedRoot))
                {
                    normalizedRoots.Add(normalizedRoot);
                }
            }

            if (normalizedRoots.Count == 0)
            {
                SendError(pipe, request, "invalid_root", "No valid watch roots were provided.");
                return;
            }

            CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCts.Token);
            if (!TryRegisterRequest(pipe, request, linkedCts))
            {
                return;
            }

            try
            {
                // The using block disposes all watchers on every exit path, including after an
                // overflow error.
                using (PrivilegedPathDeltaWatcher watcher = new PrivilegedPathDeltaWatcher(normalizedRoots, source, ignored.NormalizedPaths))
                {
                    if (!watcher.HasWatchers)
                    {
                        SendError(pipe, request, "watcher_unavailable", "No filesystem watchers could be started.");
                        return;
                    }

                    foreach (string normalizedRoot in normalizedRoots)
                    {
                        SetSourceStatus(normalizedRoot, capability, 0, false, "Live updates active");
                    }

                    ServiceLog.Info("Started live update subscription for " + string.Join(", ", normalizedRoots) + ".");
                    FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
                    {
                        RequestId = request.RequestId,
                        Completed = false,
                        Message = "Live updates active"
                    });

                    Stopwatch heartbeat = Stopwatch.StartNew();
                    while (!linkedCts.IsCancellationRequested)
                    {
                        IList<JournalDeltaDto> deltas = watcher.TakeBatch(linkedCts.Token);
                        // An overflow means events were lost, so the subscription ends with
                        // watcher_overflow and the client cannot rely on deltas alone afterwards.
                        if (watcher.Overflowed)
                        {
                            SendError(pipe, request, "watcher_overflow", "Live update events were dropped.");
                            return;
                        }

                        // Writes when there are deltas or when 15 seconds have passed since the
                        // last write. A write to a client that has disconnected throws
                        // IOException, which ends the subscription.
                        if (deltas.Count > 0 || heartbeat.Elapsed >= SubscriptionHeartbeatInterval)
                        {
                            FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
                            {
                                RequestId = request.RequestId,
                                Completed = false,
                                Message = deltas.Count == 0 ? "Heartbeat" : "Live update batch",
                                Deltas = deltas
                            });
                            heartbeat.Restart();
                        }
                    }
                }

                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the subscription without writing anything, so the client sees
                // only the end of the stream.
                return;
            }
            catch (IOException)
            {
                // An IOException here normally means the client has gone away, so it is not
                // logged.
                return;
            }
            catch (Exception ex)
            {
                ServiceLog.Exception(ex, "Live update subscription failed.");
                return;
            }
            finally
            {
                CancellationTokenSource removed;
                activeRequests.TryRemove(request.RequestId, out removed);
                linkedCts.Dispose();
            }
        }

        /// <summary>
        /// Registers the request's cancellation source under its RequestId. On a duplicate id, this
        /// method itself disposes linkedCts and sends duplicate_request, so the caller must return
        /// without using it.
        /// </summary>
        private bool TryRegisterRequest(Stream pipe, FileSearchPipeRequest request, CancellationTokenSource linkedCts)
        {
            if (activeRequests.TryAdd(request.RequestId, linkedCts))
            {
                return true;
            }

            linkedCts.Dispose();
            SendError(pipe, request, "duplicate_request", "A request with this id is already active.");
            return false;
        }

        /// <summary>
        /// Sends a single successful, completed response carrying a fresh status snapshot.
        /// </summary>
        private void SendStatus(Stream pipe, FileSearchPipeRequest request, string message)
        {
            FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
            {
                RequestId = request.RequestId,
                Completed = true,
                Message = message,
                Status = CreateStatus()
            });
        }

        /// <summary>
        /// Every error response is final, with Completed=true and Success=false. A null request is
        /// sent with a null RequestId.
        /// </summary>
        private void SendError(Stream pipe, FileSearchPipeRequest request, string errorCode, string message)
        {
            FileSearchPipeSerializer.WriteMessage(pipe, new FileSearchPipeResponse
            {
                RequestId = request == null ? null : request.RequestId,
                Success = false,
                Completed = true,
                ErrorCode = errorCode,
                Message = message,
                Status = CreateStatus()
            });
        }

        private ServiceStatusDto CreateStatus()
        {
            // CompareExchange with equal values performs an atomic read of the counter without
            // changing it.
            bool indexing = Interlocked.CompareExchange(ref indexingCount, 0, 0) > 0;
            ServiceStatusDto status = new ServiceStatusDto
            {
                IsAvailable = true,
                IsIndexing = indexing,
                ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ServiceAccount = WindowsIdentity.GetCurrent().Name,
                Message = indexing ? "Indexing" : "Ready"
            };

            lock (statusLock)
            {
                // The entries are copied under the lock, so the returned DTOs are not changed by
                // later SetSourceStatus calls and can be serialized without the lock.
                status.Sources = sourceStatuses.Select(CloneStatus).ToList();
            }

            return status;
        }

        /// <summary>
        /// Creates or updates the entry for a name compared without case. Every field except Name
        /// is overwritten on each call. A null or empty name is stored as "Unknown".
        /// </summary>
        private void SetSourceStatus(string name, string capability, int indexedItems, bool indexing, string message)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = "Unknown";
            }

            lock (statusLock)
            {
                // This is a linear search, which fits because entries are only added, never
                // removed, and there is one per distinct source name.
                SourceStatusDto status = sourceStatuses.FirstOrDefault(delegate(SourceStatusDto s)
                {
                    return string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase);
                });
                if (status == null)
                {
                    status = new SourceStatusDto
                    {
                        Name = name
                    };
                    sourceStatuses.Add(status);
                }

                status.Capability = capability;
                status.IndexedItems = indexedItems;
                status.IsIndexing = indexing;
                status.Message = message;
                status.LastUpdatedUtc = DateTime.UtcNow;
            }
        }

        private static SourceStatusDto CloneStatus(SourceStatusDto status)
        {
            return new SourceStatusDto
            {
                Name = status.Name,
                Capability = status.Capability,
                IndexedItems = status.IndexedItems,
                LastUpdatedUtc = status.LastUpdatedUtc,
                IsIndexing = status.IsIndexing,
                Message = status.Message
            };
        }

        /// <summary>
        /// Returns the drive's top-level directories that are not system folders or ignored paths.
        /// If enumeration fails partway, the failure is logged and the folders collected so far are
        /// returned, possibly none.
        /// </summary>
        private static List<string> GetIndexableLocalWatchRoots(DriveInfo drive, IEnumerable<string> ignoredPaths = null)
        {
            List<string> roots = new List<string>();
            if (drive == null || !drive.IsReady)
            {
                return roots;
            }

            FileSearchIgnoredPathSet ignored = new FileSearchIgnoredPathSet(ignoredPaths);

            try
            {
                foreach (string directory in Directory.EnumerateDirectories(drive.RootDirectory.FullName))
                {
                    // Trailing separators are removed first because Path.GetFileName returns an
                    // empty string for a path ending in one, and an empty name would count as a
                    // system folder. For example, "C:\Windows" is skipped and "C:\Users" is kept.
                    if (IsKnownSystemDirectoryName(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))))
                    {
                        continue;
                    }

                    // Skip any configured ignored folder.
                    if (ignored.IsIgnored(directory))
                    {
                        continue;
                    }

                    roots.Add(directory);
                }
            }
            catch (Exception ex)
            {
                ServiceLog.Exception(ex, "Failed to enumerate local live-update roots for " + drive.Name + ".");
            }

            return roots;
        }

        /// <summary>
        /// Matches exact folder names without case, so "windows" matches but "WindowsApps" does
        /// not. A null or empty name counts as a system folder and is excluded.
        /// </summary>
        internal static bool IsKnownSystemDirectoryName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return true;
            }

            return name.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Windows.old", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Program Files", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
                || name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Recovery", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Documents and Settings", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Calls to this method are compiled only in DEBUG builds. Sizes are whole megabytes by
        /// integer division, so 157286400 bytes is logged as 150, and any failure is swallowed.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogMemory(string phase, string source, int indexedCount)
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    ServiceLog.Info("[FileSearch][Memory] phase=" + phase
                        + "; source=" + (source ?? string.Empty)
                        + "; indexed=" + indexedCount
                        + "; private_mb=" + (process.PrivateMemorySize64 / 1024 / 1024)
                        + "; working_mb=" + (process.WorkingSet64 / 1024 / 1024)
                        + "; gc_heap_mb=" + (GC.GetTotalMemory(false) / 1024 / 1024));
                }
            }
            catch
            {
            }
        }

        private static void CompactManagedMemory()
        {
            try
            {
                // Requests a forced, blocking, compacting collection of every generation. If that
                // overload throws, it falls back to a default full collection.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            }
            catch
            {
                GC.Collect();
            }
        }
    }
}
