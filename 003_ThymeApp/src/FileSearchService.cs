/*
 * Keeps a searchable index of files and folders from local fixed and removable volumes and Google
 * Drive folders, persisted through a store and mirrored in an in-memory index that queries read.
 * Construction starts a background hydration that loads, prunes and publishes the saved records,
 * and it may trigger a first rebuild. Rebuild requests are refused until hydration ends and while
 * another rebuild runs. A rebuild streams chunks per scope, staging each scope in the store with a
 * begin, append, then complete-or-abort sequence and swapping the finished scope into the index;
 * it then prunes scopes that vanished and restarts live watchers. Live watchers receive path
 * deltas from the helper client, queue them by record Id and flush them in timed batches to both
 * store and index, while searches take one index snapshot, seed candidate positions from it,
 * overlay live changes, filter every candidate against the whole query and hand the rest to the
 * ranker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace ThymeApp
{
    /// <summary>
    /// Reached through Instance as one shared object; the internal constructor lets another store
    /// and helper client be supplied. Background tasks write the status fields, and GetStatus reads
    /// them; only the per-source list is read under a lock.
    /// </summary>
    public class FileSearchService : IFileSearchProvider
    {
        /// <summary>
        /// Written "true" when a rebuild starts staging and "false" when it finishes. Hydration
        /// treats "true", in any case, as a partial index left by a rebuild that never completed.
        /// </summary>
        private const string RebuildInProgressMetaKey = "file_search_rebuild_in_progress";
        /// <summary>
        /// Holds the round-trip ("O") UTC time of the last finished rebuild. Hydration only checks
        /// that it is non-blank, which marks an empty index as a real result rather than a first
        /// run.
        /// </summary>
        private const string LastCompletedRebuildMetaKey = "file_search_last_completed_rebuild_utc";

        /// <summary>
        /// A Lazy built from a factory uses ExecutionAndPublication, so concurrent first reads of
        /// Instance still construct a single service and start a single hydration.
        /// </summary>
        private static readonly Lazy<FileSearchService> instance = new Lazy<FileSearchService>(() => new FileSearchService());

        private readonly FileSearchIndexStore store;
        private readonly FileSearchIndex index;
        private readonly FileSearchQueryParser parser;
        private readonly FileSearchRanker ranker;
        private readonly IPrivilegedFileSearchClient privilegedClient;
        /// <summary>
        /// Swapped in by each RequestRebuild; the previous source is cancelled and disposed, so
        /// only the newest rebuild's token stays uncancelled.
        /// </summary>
        private CancellationTokenSource rebuildCts;
        /// <summary>
        /// Swapped in by each StartLiveWatchers call; cancelling the previous one tells earlier
        /// delta subscriptions to stop.
        /// </summary>
        private CancellationTokenSource liveUpdateCts;
        /// <summary>
        /// One-shot timer that fires FlushLiveUpdates 2000 ms after the first queued change; it is
        /// disposed and cleared when watchers restart.
        /// </summary>
        private Timer liveUpdateFlushTimer;
        private bool liveIncludeRemovableDrives;
        /// <summary>
        /// True from the first queued change until FlushLiveUpdates takes the batch; while it is
        /// set, later changes join the pending batch without moving the timer.
        /// </summary>
        private bool liveFlushScheduled;
        /// <summary>
        /// Volatile because the hydration task clears it while RequestRebuild and GetStatus read it
        /// on other threads.
        /// </summary>
        private volatile bool isHydrating;
        private bool isIndexing;
        /// <summary>
        /// Counts records merged into the index with UpsertDeferred since the last publish; it is
        /// reset after each publish and whenever a scope completes.
        /// </summary>
        private int intermediatePublishedCount;
        /// <summary>
        /// Publish threshold for deferred index updates during a rebuild. The same 25000 is reused
        /// as a prefix-candidate cap and as the sweep limit for short-prefix queries.
        /// </summary>
        private const int IntermediatePublishEvery = 25000;

        public static FileSearchService Instance => instance.Value;

        /// <summary>
        /// Guards sourceStatuses only; statusMessage and the indexing flags are read and written
        /// without it.
        /// </summary>
        private readonly object statusLock = new object();
        /// <summary>
        /// Guards the two pending live-change collections and liveFlushScheduled on the queueing
        /// and flushing paths.
        /// </summary>
        private readonly object liveUpdateLock = new object();
        /// <summary>
        /// Holds at most one entry per source name, compared case-insensitively, because
        /// SetSourceStatus removes any entry of the same name before adding.
        /// </summary>
        private readonly List<FileSearchSourceStatus> sourceStatuses = new List<FileSearchSourceStatus>();
        /// <summary>
        /// Keys of the form "&lt;source as int&gt;|&lt;scope id&gt;" for scopes whose store
        /// replacement has begun and not yet completed or aborted; locked on the set itself.
        /// </summary>
        private readonly HashSet<string> activeScopeReplacements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest queued record per Id. An Id sits in at most one of the two pending collections,
        /// because queuing an upsert removes its delete and the reverse.
        /// </summary>
        private readonly Dictionary<string, FileSearchRecord> pendingLiveUpserts = new Dictionary<string, FileSearchRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> pendingLiveDeletes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Live-watch settings captured by StartLiveWatchers and read by the live path filters
        /// until the next restart.
        /// </summary>
        private List<string> liveGoogleDriveRoots = new List<string>();
        private IList<string> liveIgnoredPaths = new List<string>();
        private global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet liveIgnoredPathSet = global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet.Empty;
        /// <summary>
        /// Single human-readable line shown by GetStatus; every phase overwrites it, so it reflects
        /// only the most recent step.
        /// </summary>
        private string statusMessage = "Ready";

        /// <summary>
        /// Used by the Lazy factory; builds the production store and helper client and then runs
        /// the internal constructor.
        /// </summary>
        private FileSearchService()
            : this(new FileSearchIndexStore(), new PrivilegedFileSearchClient())
        {
        }

        /// <summary>
        /// Tests build a service on their own store and helper client.
        /// </summary>
        internal FileSearchService(FileSearchIndexStore store, IPrivilegedFileSearchClient privilegedClient)
        {
            // The index, parser and ranker are always created here; only the store and helper
            // client come from the caller.
            this.store = store;
            this.index = new FileSearchIndex();
            this.parser = new FileSearchQueryParser();
            this.ranker = new FileSearchRanker();
            this.privilegedClient = privilegedClient;
            // Each authentication change routes to RequestDriveMetadataRefresh, which drops
            // cloud-only Drive records.
            GoogleDriveAuthenticationService.StateChanged += this.OnGoogleDriveAuthenticationStateChanged;
            // Set before the task starts so any RequestRebuild arriving during load is refused
            // rather than running alongside the hydration.
            this.isHydrating = true;
            this.statusMessage = "Loading file search index";
            // Loading runs on the thread pool. Until it publishes, Search works against whatever
            // the new index holds and GetStatus reports indexing.
            Task.Run(new Action(this.HydrateIndex));
        }

        /// <summary>
        /// Loads every saved record, discards those no longer in scope, publishes the rest as the
        /// whole index and picks a status from the rebuild checkpoints. Errors only set a failure
        /// message. isHydrating is cleared in every case, and only after that may the automatic
        /// first rebuild start.
        /// </summary>
        private void HydrateIndex()
        {
            bool shouldAutoBuild = false;
            try
            {
                IList<FileSearchRecord> records = this.store.LoadAll();
                // Pruning also deletes out-of-scope rows from the store, so they are not loaded
                // again next time.
                records = this.PruneLoadedRecords(records);
                this.index.ReplaceAll(records);
                // ReplaceAll swaps in a complete snapshot, so the old arrays can be compacted away
                // right after.
                CompactManagedMemoryAfterLargeIndexMutation();
                bool rebuildInProgress = string.Equals(
                    this.store.GetMetadata(RebuildInProgressMetaKey),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                bool rebuildCompletedBefore = !string.IsNullOrWhiteSpace(
                    this.store.GetMetadata(LastCompletedRebuildMetaKey));
                bool rebuildCheckpointExists = rebuildInProgress || rebuildCompletedBefore;
                // Message choice, traced: a usable store, 0 records, in-progress not "true" and a
                // last-completed time set gives "Ready from persisted empty index"; the same with
                // neither key present gives "Building first index".
                this.statusMessage = !this.store.IsAvailable
                    ? "SQLite persistence unavailable; using memory-only index"
                    : records.Count > 0
                        ? rebuildInProgress
                            ? "Ready from saved partial index; rebuild to continue indexing"
                            : "Ready from persisted index"
                        : rebuildInProgress
                            ? "Ready from saved empty partial index; rebuild to continue indexing"
                            : rebuildCompletedBefore
                                ? "Ready from persisted empty index"
                                : "Building first index";

                // Watchers start only when there is something to keep current; an empty index
                // waits for a rebuild, which starts them itself.
                if (records.Count > 0)
                {
                    // Removable drives are left out here; only a rebuild that includes them widens
                    // the live watch.
                    this.StartLiveWatchers(
                        false,
                        GetIgnoredPathValues(GetFileExplorerPrefs()));
                }

                // The automatic build runs only on a genuine first run: the store is usable,
                // nothing was loaded, and neither checkpoint key is present.
                if (this.store.IsAvailable && records.Count == 0 && !rebuildCheckpointExists)
                {
                    shouldAutoBuild = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "[FileSearch] Failed to hydrate index");
                this.statusMessage = "Index hydration failed; rebuild manually";
            }
            finally
            {
                // Cleared in finally so a hydration failure still lets a manual rebuild through.
                this.isHydrating = false;
            }

            if (shouldAutoBuild)
            {
                // Runs after isHydrating is false, since RequestRebuild would otherwise refuse it.
                // It covers fixed drives only, with ignored paths read from the file explorer
                // preferences.
                this.RequestRebuild(false, true);
            }
        }

        /// <summary>
        /// Returns an empty list for a missing, blank or unparsable query; otherwise returns the
        /// ranker's ordering of the filtered candidates.
        /// </summary>
        public IList<FileSearchResult> Search(FileSearchQuery query)
        {
            if (query == null || string.IsNullOrWhiteSpace(query.Text))
            {
                return new List<FileSearchResult>();
            }

            ParsedFileSearchQuery parsed;
            try
            {
                // A custom path keyword only picks the folder, so the words after it are parsed.
                CustomPathData customPath = FindCustomPathScope(query);
                // The keyword is cut off by length, which works because FindCustomPathScope only
                // returns an entry whose keyword starts the text. For keyword "docs" and text
                // "docs report", the parser receives " report".
                parsed = this.parser.Parse(customPath == null ? query.Text : query.Text.Substring(customPath.Keyword.Length), query.FoldersOnly);
            }
            catch (Exception ex)
            {
                // A parse failure is logged with the query text and gives an empty result instead
                // of throwing to the caller.
                Log.Warning("[FileSearch] Query parse failed for '" + query.Text + "': " + ex.Message);
                return new List<FileSearchResult>();
            }
            // Copied onto the parsed query because TermMatches reads it from there.
            parsed.WholeWords = query.SearchWholeWords;
            // Read once so every candidate position produced below refers to this same record
            // list, even if a rebuild publishes a new snapshot meanwhile.
            FileSearchSnapshot snapshot = this.index.Snapshot;
            var liveUpserts = this.index.LiveUpsertsSnapshot();
            // The three stages are lazy iterators chained together, and none runs until it is
            // enumerated. Filters come after the overlay so records added by live updates are
            // checked against the full query too.
            IEnumerable<FileSearchRecord> candidates = GenerateCandidates(snapshot, parsed, query);
            candidates = this.ApplyLiveOverlay(candidates, liveUpserts);
            candidates = this.ApplyFinalFilters(candidates, parsed, query);
            return this.ranker.Rank(candidates, parsed, query);
        }

        /// <summary>
        /// Counts and the last-update time come from the index; the per-source list is copied under
        /// statusLock so callers never hold the shared objects.
        /// </summary>
        public FileSearchStatus GetStatus()
        {
            FileSearchSnapshot snapshot = this.index.Snapshot;
            FileSearchCountSnapshot counts = this.index.CountSnapshot;
            FileSearchStatus status = new FileSearchStatus
            {
                IndexedItems = counts.IndexedItems,
                AvailableItems = counts.AvailableItems,
                IsIndexing = isIndexing || isHydrating,
                LastUpdatedUtc = snapshot.LastUpdatedUtc,
                Message = this.statusMessage
            };

            lock (this.statusLock)
            {
                status.Sources = this.sourceStatuses.Select(CloneStatus).ToList();
                foreach (FileSearchSourceStatus displayStatus in status.Sources)
                {
                    int persistedCount;
                    // A source reporting zero falls back to the persisted count for its name. For
                    // example, a drive whose status says 0 but whose scope holds 12000 saved
                    // records is shown as 12000.
                    if (displayStatus.IndexedItems == 0 &&
                        counts.IndexedByScope.TryGetValue(displayStatus.Name, out persistedCount))
                    {
                        displayStatus.IndexedItems = persistedCount;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Starts a rebuild on the thread pool unless hydration or another rebuild is running; in
        /// those cases only the status message changes. A null ignoredPaths means the paths from
        /// the file explorer preferences.
        /// </summary>
        public void RequestRebuild(
            bool includeRemovableDrives,
            bool includeDriveMetadata,
            IEnumerable<string> ignoredPaths = null)
        {
            if (this.isHydrating)
            {
                this.statusMessage = "File search index is still loading";
                return;
            }

            if (this.isIndexing)
            {
                this.statusMessage = "Index rebuild already running";
                return;
            }

            // The old token is cancelled before the new rebuild is queued, so a rebuild still
            // winding down sees cancellation.
            CancellationTokenSource oldCts = Interlocked.Exchange(ref this.rebuildCts, new CancellationTokenSource());
            if (oldCts != null)
            {
                oldCts.Cancel();
                oldCts.Dispose();
            }

            CancellationToken token = this.rebuildCts.Token;
            // The ignored paths are resolved and normalized here, so preferences are read at
            // request time rather than inside the task.
            IList<string> normalizedIgnoredPaths = global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet.NormalizePaths(
                (ignoredPaths ?? GetIgnoredPathValues(GetFileExplorerPrefs())));
            Task.Run(() => this.RebuildIndex(includeRemovableDrives, includeDriveMetadata, normalizedIgnoredPaths, token));
        }

        /// <summary>
        /// Removes cloud-only Drive records from both store and index and clears their status
        /// entry; nothing is re-indexed from the cloud.
        /// </summary>
        public void RequestDriveMetadataRefresh()
        {
            this.statusMessage = "Google Drive metadata indexing disabled; helper service only";
            this.DeleteSource(FileSearchSource.DriveCloudOnly);
            this.RemoveSourceStatus("Google Drive metadata");
        }

        /// <summary>
        /// Runs the rebuild phases in order: local volumes, pruning of local scopes, each Google
        /// Drive root, pruning of Drive scopes, then live watchers and checkpoints. Cancellation is
        /// checked between phases and returns early with a status message, after which the finally
        /// block aborts any staged scopes. Exceptions abort staged scopes too, leaving previously
        /// committed scopes in place.
        /// </summary>
        private void RebuildIndex(
            bool includeRemovableDrives,
            bool includeDriveMetadata,
            IEnumerable<string> ignoredPaths,
            CancellationToken token)
        {
            try
            {
                global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet ignoredPathSet =
                    new global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet(ignoredPaths);
                IList<string> normalizedIgnoredPaths = ignoredPathSet.NormalizedPaths;
                // Returns before isIndexing is set; the finally block still runs, so source
                // statuses are marked idle.
                if (!this.store.IsAvailable)
                {
                    this.statusMessage = "SQLite persistence unavailable; full indexing disabled";
                    return;
                }

                this.isIndexing = true;
                this.statusMessage = "Rebuilding file search index";
                // Written before any scope is staged, so a crash mid-rebuild is seen as a partial
                // index by the next hydration.
                this.store.SetMetadata(RebuildInProgressMetaKey, "true");
                lock (this.activeScopeReplacements)
                {
                    // Leftover keys from an earlier run are forgotten without calling the store.
                    this.activeScopeReplacements.Clear();
                }

                var fixedScopeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var removableScopeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var driveLocalMirrorScopeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var driveRootScopeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int completedFixedScopes = 0;
                int completedRemovableScopes = 0;

                if (!includeRemovableDrives)
                {
                    // Excluding removable drives removes their existing records at once instead of
                    // waiting for a prune.
                    this.DeleteSource(FileSearchSource.LocalRemovable);
                }

                // Cloud-only Drive records are dropped on every rebuild; no later phase puts them
                // back.
                this.DeleteSource(FileSearchSource.DriveCloudOnly);
                this.RemoveSourceStatus("Google Drive metadata");

                // Chunks arrive per volume scope, and progress reports from the indexer go
                // straight to SetSourceStatus.
                foreach (FileSearchRecordChunk chunk in new LocalVolumeIndexer(includeRemovableDrives, this.UpdateSourceStatus, this.privilegedClient, normalizedIgnoredPaths)
                    .EnumerateVolumeChunks(token))
                {
                    if (token.IsCancellationRequested)
                    {
                        this.statusMessage = "Index rebuild cancelled";
                        return;
                    }

                    // Only committed chunks add their scope to the retained set. A scope whose
                    // every chunk failed is missing from it and is pruned if some other scope of
                    // its source completed.
                    if (this.CommitChunk(chunk))
                    {
                        if (chunk.Source == FileSearchSource.LocalRemovable)
                        {
                            removableScopeIds.Add(chunk.ScopeId);
                            completedRemovableScopes += chunk.Completed ? 1 : 0;
                        }
                        else
                        {
                            fixedScopeIds.Add(chunk.ScopeId);
                            completedFixedScopes += chunk.Completed ? 1 : 0;
                        }
                    }
                }

                if (token.IsCancellationRequested)
                {
                    this.statusMessage = "Index rebuild cancelled";
                    return;
                }

                // Prune stale scopes only for sources that ran to completion. A source
                // that never completed keeps its previous index (never empty a source).
                if (completedFixedScopes > 0)
                {
                    // Example: the previous index held scopes for two fixed volumes, and this run
                    // committed chunks only for the first. completedFixedScopes is then 1 and the
                    // retained set holds only the first, so the second volume's records are
                    // deleted.
                    this.PruneSourceScopes(FileSearchSource.LocalFixed, fixedScopeIds);
                }

                // Removable scopes are pruned only when removable drives took part and at least
                // one of them completed.
                if (includeRemovableDrives && completedRemovableScopes > 0)
                {
                    this.PruneSourceScopes(FileSearchSource.LocalRemovable, removableScopeIds);
                }

                // GetAllGoogleDrivePaths is called afresh here, so roots added since hydration are
                // scanned.
                foreach (string driveRoot in GoogleDrivePathManager.GetAllGoogleDrivePaths())
                {
                    if (token.IsCancellationRequested)
                    {
                        this.statusMessage = "Index rebuild cancelled";
                        return;
                    }

                    // A root whose scan is skipped keeps its previous records when the other roots
                    // are pruned below.
                    driveRootScopeIds.Add(PrivilegedFileSearchClient.NormalizeDriveRoot(driveRoot));
                    // EnumerateGoogleDriveRootChunksViaService is an iterator, so each chunk is
                    // committed before the next one is requested from it.
                    foreach (FileSearchRecordChunk chunk in this.EnumerateGoogleDriveRootChunksViaService(
                        driveRoot,
                        token,
                        ignoredPathSet))
                    {
                        if (token.IsCancellationRequested)
                        {
                            this.statusMessage = "Index rebuild cancelled";
                            return;
                        }

                        if (this.CommitChunk(chunk))
                        {
                            // Committed scope ids join the retained set for the Drive prune below.
                            driveLocalMirrorScopeIds.Add(chunk.ScopeId);
                        }
                    }
                }

                if (token.IsCancellationRequested)
                {
                    this.statusMessage = "Index rebuild cancelled";
                    return;
                }

                if (driveLocalMirrorScopeIds.Count > 0)
                {
                    // Pruning needs at least one committed Drive chunk. The retained set is the
                    // committed scope ids plus every listed root, so a listed root whose scan
                    // failed keeps its records while a root no longer listed is removed.
                    this.PruneSourceScopes(FileSearchSource.DriveLocalMirror, driveLocalMirrorScopeIds.Union(driveRootScopeIds));
                }

                if (token.IsCancellationRequested)
                {
                    this.statusMessage = "Index rebuild cancelled";
                    return;
                }

                // Watchers restart with this run's removable-drive and ignored-path settings,
                // replacing the subscriptions started at hydration.
                this.StartLiveWatchers(includeRemovableDrives, normalizedIgnoredPaths);
                // Checkpoints are written only after every phase ran, so a cancelled or failed run
                // leaves the in-progress flag at "true".
                this.store.SetMetadata(RebuildInProgressMetaKey, "false");
                this.store.SetMetadata(LastCompletedRebuildMetaKey, DateTime.UtcNow.ToString("O"));
                this.statusMessage = string.Format("Ready ({0} indexed items)", this.index.Snapshot.Records.Count);
                // Many scopes were swapped during the run, so the replaced snapshot arrays are
                // compacted here.
                CompactManagedMemoryAfterLargeIndexMutation();
            }
            catch (Exception ex)
            {
                // Roll back any in-flight scope replacements so a partial Building
                // table can never replace a good index on the next shutdown/commit.
                this.AbortActiveScopeReplacements();
                Log.Exception(ex, "[FileSearch] Rebuild failed");
                this.statusMessage = "Index rebuild failed";
            }
            finally
            {
                // Every early return after cancellation passes through here, so scopes still being
                // staged are aborted in the store.
                if (token.IsCancellationRequested)
                {
                    this.AbortActiveScopeReplacements();
                }
                this.isIndexing = false;
                // Clears per-source progress messages left by the scan.
                this.MarkSourcesIdle();
            }
        }

        /// <summary>
        /// Stages a chunk into the store. Intermediate chunks are also merged into the
        /// active index (published in batches); a completed chunk finishes the scope
        /// replacement and swaps the scope's records in the active index.
        /// </summary>
        private bool CommitChunk(FileSearchRecordChunk chunk)
        {
            // Returns true when the chunk was staged or its scope completed. Returns false for a
            // chunk without a scope id, or when a store or index step threw.
            if (chunk == null || string.IsNullOrWhiteSpace(chunk.ScopeId))
            {
                return false;
            }

            // For a source whose numeric value is 1 and scope id "X:\", the key is "1|X:\";
            // AbortActiveScopeReplacements splits it back at the first '|'.
            string scopeKey = ((int)chunk.Source).ToString() + "|" + chunk.ScopeId;
            try
            {
                bool scopeActive;
                lock (this.activeScopeReplacements)
                {
                    scopeActive = this.activeScopeReplacements.Contains(scopeKey);
                }

                if (!scopeActive)
                {
                    // The store call comes before the key is added, so a throw here leaves no key
                    // behind; the catch still aborts the store replacement.
                    this.store.BeginScopeReplace(chunk.Source, chunk.ScopeId);
                    lock (this.activeScopeReplacements)
                    {
                        this.activeScopeReplacements.Add(scopeKey);
                    }
                }

                // A null record list is treated as empty, so a completed chunk with no records
                // still completes its scope.
                var chunkRecords = chunk.Records ?? new List<FileSearchRecord>();
                if (chunkRecords.Count > 0)
                {
                    this.store.AppendScopeChunk(chunk.Source, chunk.ScopeId, chunkRecords);

                    // Only intermediate chunks go into the live index; a completed chunk's records
                    // reach it through the reload after CompleteScopeReplace.
                    if (!chunk.Completed)
                    {
                        // Live UI view: mutate the active index DEFERRED (no current
                        // snapshot rebuild per call) so the user can search the
                        // building index as it fills.
                        this.index.UpsertDeferred(chunkRecords);
                        this.intermediatePublishedCount += chunkRecords.Count;
                        // Example: chunks of 10000 records reach 30000 after the third, which
                        // passes 25000. The pending changes are then published and the counter
                        // restarts at 0.
                        if (this.intermediatePublishedCount >= IntermediatePublishEvery)
                        {
                            this.index.PublishPendingIndexChanges();
                            this.intermediatePublishedCount = 0;
                            this.statusMessage = string.Format(
                                "Indexing {0} ({1:N0} items so far)",
                                chunk.Name ?? chunk.ScopeId,
                                this.index.Snapshot.Records.Count);
                        }
                    }
                }

                this.statusMessage = string.Format(
                    "Staged {0} ({1} indexed items)",
                    chunk.Name ?? chunk.ScopeId,
                    chunkRecords.Count);

                // The scope stays open in the store for further chunks.
                if (!chunk.Completed)
                {
                    return true;
                }

                // Reset so the next scope's batching starts from zero.
                this.intermediatePublishedCount = 0;
                this.store.CompleteScopeReplace(chunk.Source, chunk.ScopeId);
                lock (this.activeScopeReplacements)
                {
                    this.activeScopeReplacements.Remove(scopeKey);
                }

                // Re-read the persisted set and swap the active index atomically so
                // the user sees a single consistent view.
                IList<FileSearchRecord> refreshed =
                    this.store.LoadScope(chunk.Source, chunk.ScopeId);
                this.index.ReplaceScope(chunk.Source, chunk.ScopeId, refreshed);
                this.statusMessage = string.Format(
                    "Saved {0} ({1} indexed items)",
                    chunk.Name ?? chunk.ScopeId ?? chunk.Source.ToString(),
                    refreshed.Count);
                // The status count is what the store holds for the scope after the swap, not the
                // size of the last chunk.
                this.SetSourceStatus(new FileSearchSourceStatus
                {
                    Name = chunk.Name ?? chunk.ScopeId ?? chunk.Source.ToString(),
                    Capability = chunk.Capability,
                    IndexedItems = refreshed.Count,
                    LastUpdatedUtc = chunk.CompletedUtc,
                    IsIndexing = false,
                    Message = "Saved checkpoint"
                });
                return true;
            }
            catch (Exception ex)
            {
                // A failed chunk aborts only its own scope, and the rebuild continues with later
                // chunks. A later chunk of the same scope finds no key and begins a new
                // replacement.
                Log.Warning("[FileSearch] Failed to commit chunk for " + chunk.ScopeId + ": " + ex.Message);
                this.store.AbortScopeReplace(chunk.Source, chunk.ScopeId);
                lock (this.activeScopeReplacements)
                {
                    this.activeScopeReplacements.Remove(scopeKey);
                }
                return false;
            }
        }

        /// <summary>
        /// Aborts (cancellation/crash) any in-flight scope replacements so the
        /// previously committed Active index is left intact.
        /// </summary>
        private void AbortActiveScopeReplacements()
        {
            // Called on failure and cancellation. Keys are copied and cleared under the lock, and
            // the store is called outside it. A key whose separator is missing or first, or whose
            // source part is not an integer, is skipped; a scope id containing '|' stays intact
            // because only the first separator splits.
            List<string> scopes;
            lock (this.activeScopeReplacements)
            {
                scopes = this.activeScopeReplacements.ToList();
                this.activeScopeReplacements.Clear();
            }

            foreach (string scopeKey in scopes)
            {
                int sep = scopeKey.IndexOf('|');
                if (sep > 0)
                {
                    int sourceValue;
                    if (int.TryParse(scopeKey.Substring(0, sep), out sourceValue))
                    {
                        string scopeId = scopeKey.Substring(sep + 1);
                        this.store.AbortScopeReplace((FileSearchSource)sourceValue, scopeId);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps records still in scope and deletes from the store those that are not. For example,
        /// a record under a path now on the ignored list is left out of the result, and its Id goes
        /// into one DeleteBatch call. A null record, or one without an Id, is left out of memory
        /// but not deleted.
        /// </summary>
        private IList<FileSearchRecord> PruneLoadedRecords(IList<FileSearchRecord> records)
        {
            if (records == null || records.Count == 0)
            {
                return records ?? new List<FileSearchRecord>();
            }

            // Drive roots and ignored paths are read once here and reused for every record.
            List<string> googleDriveRoots = GoogleDrivePathManager.GetAllGoogleDrivePaths();
            var ignoredPathSet = new global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet(
                GetIgnoredPathValues(GetFileExplorerPrefs()));
            var kept = new List<FileSearchRecord>(records.Count);
            var staleIds = new List<string>();
            foreach (FileSearchRecord record in records)
            {
                if (IsPersistedRecordIndexable(record, googleDriveRoots, ignoredPathSet))
                {
                    kept.Add(record);
                }
                else if (!string.IsNullOrEmpty(record?.Id))
                {
                    staleIds.Add(record.Id);
                }
            }

            if (staleIds.Count > 0)
            {
                this.store.DeleteBatch(staleIds);
                Log.Info(string.Format(
                    "[FileSearch] Pruned {0} stale persisted records outside the active index scope.",
                    staleIds.Count));
            }

            return kept;
        }

        /// <summary>
        /// Decides whether a saved record may be loaded. Sources other than the three
        /// filesystem-backed ones always pass, while a filesystem record needs a non-blank path
        /// outside the ignored set, and Drive mirror records pass on that alone. For local records,
        /// a drive that is not ready or cannot be inspected keeps removable records and drops fixed
        /// ones; a ready drive defers to LocalVolumeIndexer.IsIndexableLocalPath.
        /// </summary>
        private static bool IsPersistedRecordIndexable(
            FileSearchRecord record,
            IEnumerable<string> googleDriveRoots,
            global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet ignoredPathSet)
        {
            if (record == null)
            {
                return false;
            }

            if (!IsFilesystemBackedSource(record.Source))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(record.FullPath))
            {
                return false;
            }

            // Respect the user-maintained ignored-path list.
            if (ignoredPathSet != null && ignoredPathSet.IsIgnored(record.FullPath))
            {
                return false;
            }

            if (record.Source == FileSearchSource.DriveLocalMirror)
            {
                return true;
            }

            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(record.FullPath));
                if (!drive.IsReady)
                {
                    return record.Source == FileSearchSource.LocalRemovable;
                }

                return LocalVolumeIndexer.IsIndexableLocalPath(record.FullPath, drive, googleDriveRoots, ignoredPathSet);
            }
            catch
            {
                return record.Source == FileSearchSource.LocalRemovable;
            }
        }

        /// <summary>
        /// Streams one Google Drive root through the helper service.
        /// </summary>
        internal IEnumerable<FileSearchRecordChunk> EnumerateGoogleDriveRootChunksViaService(string driveRoot, CancellationToken token, global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet ignoredPathSet)
        {
            // An iterator, so nothing here runs, including the status update, until the caller
            // first asks for a chunk. The enumerator is driven by hand because C# forbids yield
            // return inside a try block that has a catch clause, so only MoveNext and Current sit
            // inside the try.
            if (string.IsNullOrWhiteSpace(driveRoot))
            {
                yield break;
            }

            this.SetSourceStatus(new FileSearchSourceStatus
            {
                Name = driveRoot,
                Capability = FileSearchCapability.FileSystemWatcher,
                IsIndexing = true,
                Message = "Requesting service Google Drive scan"
            });

            var serviceChunks = this.privilegedClient.EnumerateGoogleDriveRootChunks(
                driveRoot,
                this.UpdateSourceStatus,
                token,
                ignoredPathSet?.NormalizedPaths);
            string scopeId = null;
            using (IEnumerator<FileSearchRecordChunk> enumerator = serviceChunks.GetEnumerator())
            {
                // Cancellation ends the loop without an error; the rebuild checks the token after
                // the loop.
                while (!token.IsCancellationRequested)
                {
                    FileSearchRecordChunk chunk;
                    try
                    {
                        // An OperationCanceledException from MoveNext is not caught here; it
                        // reaches RebuildIndex, whose handlers abort every staged scope.
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }
                        chunk = enumerator.Current;
                        // Remembers the last non-null scope id so a later failure can abort the
                        // scope already staged.
                        scopeId = chunk?.ScopeId ?? scopeId;
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // An unreachable or failing helper skips this root only: its staged
                        // records are dropped, its previous index is kept, and the rebuild goes
                        // on with the next root.
                        Log.Warning("[FileSearch] Google Drive scan of " + driveRoot + " failed: " + ex.Message);
                        this.AbortDriveRootReplacement(scopeId);
                        this.SetSourceStatus(new FileSearchSourceStatus
                        {
                            Name = driveRoot,
                            Capability = FileSearchCapability.FileSystemWatcher,
                            IsIndexing = false,
                            Message = "Helper service unavailable; Google Drive folder skipped"
                        });
                        yield break;
                    }

                    // Ignored paths are filtered before the shortcut check, so dropped records are
                    // not inspected.
                    FilterIgnoredChunkRecords(chunk, ignoredPathSet);
                    ReclassifyDriveFolderShortcutsInChunk(chunk);
                    // Records are edited in place on the chunk object before it reaches
                    // CommitChunk.
                    yield return chunk;
                }
            }
        }

        /// <summary>
        /// Drops the staged records of a Drive root whose scan broke off; nothing is staged until
        /// its first chunk arrived.
        /// </summary>
        private void AbortDriveRootReplacement(string scopeId)
        {
            // The store is called only if this service had begun the replacement. A scope already
            // completed or aborted by CommitChunk is no longer active and is left alone. The key
            // is built as in CommitChunk, under DriveLocalMirror.
            if (scopeId == null)
            {
                return;
            }

            string scopeKey = ((int)FileSearchSource.DriveLocalMirror).ToString() + "|" + scopeId;
            bool wasActive;
            lock (this.activeScopeReplacements)
            {
                wasActive = this.activeScopeReplacements.Remove(scopeKey);
            }

            if (wasActive)
            {
                this.store.AbortScopeReplace(FileSearchSource.DriveLocalMirror, scopeId);
            }
        }

        /// <summary>
        /// Replaces the chunk's list with a filtered copy, and nothing happens when no paths are
        /// ignored. Records from non-filesystem sources are never removed.
        /// </summary>
        private static void FilterIgnoredChunkRecords(
            FileSearchRecordChunk chunk,
            global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet ignoredPathSet)
        {
            if (chunk == null || chunk.Records == null || ignoredPathSet == null || ignoredPathSet.IsEmpty)
            {
                return;
            }

            chunk.Records = chunk.Records
                .Where(record => !IsIgnoredFilesystemRecord(record, ignoredPathSet))
                .ToList();
        }

        /// <summary>
        /// Returns the type used by the folder and file filters. Only a File record from the Drive
        /// mirror with extension "lnk" (compared without a dot, in any case) can resolve to Folder,
        /// via the shortcut resolver. Every other record keeps its stored type, and null counts as
        /// File.
        /// </summary>
        private static FileSearchItemType GetEffectiveItemType(FileSearchRecord record)
        {
            if (record == null)
            {
                return FileSearchItemType.File;
            }

            if (record.ItemType != FileSearchItemType.File)
            {
                return record.ItemType;
            }

            if (record.Source != FileSearchSource.DriveLocalMirror)
            {
                return record.ItemType;
            }

            if (!string.Equals(record.Extension, "lnk", StringComparison.OrdinalIgnoreCase))
            {
                return record.ItemType;
            }

            return GoogleDriveShortcutResolver.IsDriveFolderShortcut(record.FullPath)
                ? FileSearchItemType.Folder
                : FileSearchItemType.File;
        }

        /// <summary>
        /// Applies the shortcut rule to every record of the chunk in place.
        /// </summary>
        private static void ReclassifyDriveFolderShortcutsInChunk(FileSearchRecordChunk chunk)
        {
            if (chunk?.Records == null)
            {
                return;
            }

            foreach (FileSearchRecord record in chunk.Records)
            {
                ReclassifyDriveFolderShortcutIfNeeded(record);
            }
        }

        /// <summary>
        /// Same rule as GetEffectiveItemType, but the result is written back: a qualifying shortcut
        /// becomes Folder, and no record is ever changed back to File.
        /// </summary>
        private static void ReclassifyDriveFolderShortcutIfNeeded(FileSearchRecord record)
        {
            if (record == null)
            {
                return;
            }

            if (record.Source != FileSearchSource.DriveLocalMirror)
            {
                return;
            }

            if (!string.Equals(record.Extension, "lnk", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (record.ItemType == FileSearchItemType.Folder)
            {
                return;
            }

            if (GoogleDriveShortcutResolver.IsDriveFolderShortcut(record.FullPath))
            {
                record.ItemType = FileSearchItemType.Folder;
            }
        }

        /// <summary>
        /// Store first, then index, so a store failure leaves the in-memory index unchanged.
        /// </summary>
        private void DeleteSource(FileSearchSource source)
        {
            this.store.DeleteSource(source);
            this.index.DeleteSource(source);
        }

        /// <summary>
        /// Deletes every scope of the source not in retainedScopeIds from store and index alike.
        /// </summary>
        private void PruneSourceScopes(FileSearchSource source, IEnumerable<string> retainedScopeIds)
        {
            this.store.DeleteSourceScopesExcept(source, retainedScopeIds);
            this.index.DeleteSourceScopesExcept(source, retainedScopeIds);
        }

        /// <summary>
        /// Turns the parsed terms into a set of snapshot positions, then yields the records at
        /// those positions. And terms narrow the set, Or terms add to it and Not terms take away
        /// from it, in the order given by OrderCandidateTerms. ApplyFinalFilters re-evaluates every
        /// term later, so this set only limits which records are examined.
        /// </summary>
        private static IEnumerable<FileSearchRecord> GenerateCandidates(FileSearchSnapshot snapshot, ParsedFileSearchQuery parsed, FileSearchQuery query)
        {
            // Seed cap: MaxResults 20 gives max(1000, 2000) = 2000, and MaxResults 100 gives 5000.
            int maxSeeds = Math.Max(query.MaxResults * 50, 2000);
            HashSet<int> candidateIndexes = null;

            // Materialized so the term ordering is fully computed before the loop starts.
            foreach (FileSearchTerm term in OrderCandidateTerms(snapshot, parsed).ToList())
            {
                if (term.Operator == FileSearchBooleanOperator.Not)
                {
                    if (candidateIndexes == null)
                    {
                        HashSet<int> excludedIndexes = GenerateTermCandidates(snapshot, term, parsed);
                        // A leading Not starts from the first maxSeeds positions minus its
                        // matches. For 10000 records and maxSeeds 2000, that is positions 0 to
                        // 1999 without the excluded ones.
                        candidateIndexes = new HashSet<int>(
                            Enumerable.Range(0, Math.Min(snapshot.Records.Count, maxSeeds))
                                .Where(i => !excludedIndexes.Contains(i)));
                    }
                    else
                    {
                        RemoveMatchingCandidates(snapshot, candidateIndexes, term, parsed);
                    }
                    continue;
                }

                if (term.Operator == FileSearchBooleanOperator.Or)
                {
                    // A leading Or term starts from an empty set and adds its matches.
                    HashSet<int> alternateIndexes = GenerateTermCandidates(snapshot, term, parsed);
                    if (candidateIndexes == null)
                    {
                        candidateIndexes = new HashSet<int>();
                    }

                    candidateIndexes.UnionWith(alternateIndexes);
                    continue;
                }

                // The first And term seeds the set, and later ones keep only positions that
                // TermMatches accepts.
                if (candidateIndexes == null)
                {
                    candidateIndexes = GenerateTermCandidates(snapshot, term, parsed);
                }
                else
                {
                    RetainMatchingCandidates(snapshot, candidateIndexes, term, parsed);
                }
            }

            // With no terms at all, seeds come from the extension filter if there is one,
            // otherwise from the first maxSeeds positions.
            if (candidateIndexes == null)
            {
                if (!string.IsNullOrEmpty(parsed.ExtensionFilter))
                {
                    candidateIndexes = new HashSet<int>(snapshot.ExtensionCandidates(parsed.ExtensionFilter).Take(maxSeeds));
                }
                else
                {
                    candidateIndexes = new HashSet<int>(Enumerable.Range(0, snapshot.Records.Count).Take(maxSeeds));
                }
            }

            foreach (int index in candidateIndexes)
            {
                // Positions are rechecked against the snapshot bounds before indexing into it.
                if (index < 0 || index >= snapshot.Records.Count)
                {
                    continue;
                }

                yield return snapshot.Records[index];
            }
        }

        /// <summary>
        /// Reorders only when there are at least two terms and all are And; any Or or Not keeps the
        /// written order, because their handling depends on position. Terms are sorted by estimated
        /// seed size ascending, then by priority descending, then later terms first, so the
        /// smallest seed set starts the intersection.
        /// </summary>
        private static IEnumerable<FileSearchTerm> OrderCandidateTerms(FileSearchSnapshot snapshot, ParsedFileSearchQuery parsed)
        {
            IList<FileSearchTerm> terms = parsed?.Terms;
            if (terms == null || terms.Count <= 1)
            {
                return terms ?? Enumerable.Empty<FileSearchTerm>();
            }

            foreach (FileSearchTerm term in terms)
            {
                if (term.Operator != FileSearchBooleanOperator.And)
                {
                    return terms;
                }
            }

            return terms
                .Select((term, index) => new
                {
                    Term = term,
                    Index = index,
                    Estimate = EstimateCandidateSeedCount(snapshot, term, parsed),
                    Priority = GetCandidateSeedPriority(term)
                })
                .OrderBy(item => item.Estimate)
                .ThenByDescending(item => item.Priority)
                .ThenByDescending(item => item.Index)
                .Select(item => item.Term);
        }

        /// <summary>
        /// Estimates how many positions a term would seed. Null gives int.MaxValue, while regex,
        /// wildcard and fields other than name give int.MaxValue/2. Otherwise the result is the
        /// smallest nonzero prefix count over the tokens and the whole value, each counted up to
        /// 25001; for example, "annual" with 300 hits and "report" with 12000 gives 300. With no
        /// prefix hits, exact name matches are counted up to 2, or int.MaxValue/2 if there are
        /// none.
        /// </summary>
        private static int EstimateCandidateSeedCount(FileSearchSnapshot snapshot, FileSearchTerm term, ParsedFileSearchQuery parsed)
        {
            if (snapshot == null || term == null)
            {
                return int.MaxValue;
            }

            if (term.Kind == FileSearchTermKind.Regex || term.Kind == FileSearchTermKind.Wildcard)
            {
                return int.MaxValue / 2;
            }

            if (!string.IsNullOrEmpty(term.Field) && term.Field != "name")
            {
                return int.MaxValue / 2;
            }

            int smallestCount = int.MaxValue;
            foreach (string token in GetTermSearchTokens(term, includePhrase: true))
            {
                if (token.Length == 0)
                {
                    continue;
                }

                int count = CountPrefixCandidates(snapshot, token, 25001, parsed);
                if (count > 0 && count < smallestCount)
                {
                    smallestCount = count;
                }
            }

            string normalizedValue = term.NormalizedValue ?? string.Empty;
            if (normalizedValue.Length > 0)
            {
                int count = CountPrefixCandidates(snapshot, normalizedValue, 25001, parsed);
                if (count > 0 && count < smallestCount)
                {
                    smallestCount = count;
                }
            }

            if (smallestCount != int.MaxValue)
            {
                return smallestCount;
            }

            int exactCount = snapshot.ExactNameCandidates(normalizedValue).Take(2).Count();
            return exactCount > 0 ? exactCount : int.MaxValue / 2;
        }

        /// <summary>
        /// Counts prefix matches restricted to the query's item type first; an empty restricted
        /// count falls back to all item types.
        /// </summary>
        private static int CountPrefixCandidates(FileSearchSnapshot snapshot, string normalizedPrefix, int maxCandidates, ParsedFileSearchQuery parsed)
        {
            FileSearchItemType? candidateItemType = GetCandidateItemType(parsed);
            if (candidateItemType.HasValue)
            {
                int scopedCount = snapshot.PrefixCandidates(normalizedPrefix, maxCandidates, candidateItemType).Count();
                if (scopedCount > 0)
                {
                    return scopedCount;
                }
            }

            return snapshot.PrefixCandidates(normalizedPrefix, maxCandidates).Count();
        }

        /// <summary>
        /// Set-returning version of the same fallback rule, used when generating seeds.
        /// </summary>
        private static HashSet<int> GetPrefixCandidateSet(FileSearchSnapshot snapshot, string normalizedPrefix, int maxCandidates, ParsedFileSearchQuery parsed)
        {
            FileSearchItemType? candidateItemType = GetCandidateItemType(parsed);
            if (candidateItemType.HasValue)
            {
                var scopedCandidates = new HashSet<int>(snapshot.PrefixCandidates(normalizedPrefix, maxCandidates, candidateItemType));
                if (scopedCandidates.Count > 0)
                {
                    return scopedCandidates;
                }
            }

            return new HashSet<int>(snapshot.PrefixCandidates(normalizedPrefix, maxCandidates));
        }

        /// <summary>
        /// Values under 3 characters, and any query limited to folders or files, allow 25000 prefix
        /// candidates; other values allow 5000. For example, "re" gives 25000, and "report" with no
        /// type limit gives 5000.
        /// </summary>
        private static int GetPrefixCandidateLimit(string value, ParsedFileSearchQuery parsed)
        {
            if (value.Length < 3)
            {
                return IntermediatePublishEvery;
            }

            return GetCandidateItemType(parsed).HasValue ? IntermediatePublishEvery : 5000;
        }

        /// <summary>
        /// FolderOnly is checked first, so it wins when both flags are set.
        /// </summary>
        private static FileSearchItemType? GetCandidateItemType(ParsedFileSearchQuery parsed)
        {
            if (parsed == null)
            {
                return null;
            }

            if (parsed.FolderOnly)
            {
                return FileSearchItemType.Folder;
            }

            if (parsed.FileOnly)
            {
                return FileSearchItemType.File;
            }

            return null;
        }

        /// <summary>
        /// Tie-breaker in OrderCandidateTerms: text and phrase terms rank highest, then name
        /// fields, then path fields, each plus the value length. A Text term "report" scores 1006
        /// even with a field set, because kind is checked first.
        /// </summary>
        private static int GetCandidateSeedPriority(FileSearchTerm term)
        {
            if (term == null)
            {
                return 0;
            }

            int valueLength = (term.NormalizedValue ?? string.Empty).Length;
            if (term.Kind == FileSearchTermKind.Text || term.Kind == FileSearchTermKind.Phrase)
            {
                return 1000 + valueLength;
            }

            if (term.Field == "name")
            {
                return 800 + valueLength;
            }

            if (term.Field == "path")
            {
                return 500 + valueLength;
            }

            return valueLength;
        }

        /// <summary>
        /// Also drops positions outside the snapshot.
        /// </summary>
        private static void RetainMatchingCandidates(FileSearchSnapshot snapshot, HashSet<int> candidateIndexes, FileSearchTerm term, ParsedFileSearchQuery parsed)
        {
            candidateIndexes.RemoveWhere(i =>
                i < 0 ||
                i >= snapshot.Records.Count ||
                !TermMatches(snapshot.Records[i], term, parsed));
        }

        /// <summary>
        /// Positions outside the snapshot are left in place here; GenerateCandidates skips them
        /// when yielding.
        /// </summary>
        private static void RemoveMatchingCandidates(FileSearchSnapshot snapshot, HashSet<int> candidateIndexes, FileSearchTerm term, ParsedFileSearchQuery parsed)
        {
            candidateIndexes.RemoveWhere(i =>
                i >= 0 &&
                i < snapshot.Records.Count &&
                TermMatches(snapshot.Records[i], term, parsed));
        }

        /// <summary>
        /// Seeds for one term, trying sources in a fixed order and returning the first non-empty
        /// result: tokenized prefixes, a prefix lookup, an exact name match, then a linear sweep.
        /// An empty value yields nothing unless the term is a regex.
        /// </summary>
        private static HashSet<int> GenerateTermCandidates(FileSearchSnapshot snapshot, FileSearchTerm term, ParsedFileSearchQuery parsed)
        {
            string normalizedValue = term.NormalizedValue ?? string.Empty;
            if (string.IsNullOrEmpty(normalizedValue) && term.Kind != FileSearchTermKind.Regex)
            {
                return new HashSet<int>();
            }

            HashSet<int> tokenized = GenerateTokenizedTermCandidates(snapshot, term, parsed);
            if (tokenized != null && tokenized.Count > 0)
            {
                return tokenized;
            }

            // Values under 3 characters use the prefix lookup only when other terms will narrow
            // the set as well.
            bool cheapCandidateSeed = parsed.Terms.Count > 1 && normalizedValue.Length > 0;
            if (term.Kind == FileSearchTermKind.Text && (normalizedValue.Length >= 3 || cheapCandidateSeed))
            {
                int maxPrefixCandidates = GetPrefixCandidateLimit(normalizedValue, parsed);
                HashSet<int> prefixCandidates = GetPrefixCandidateSet(snapshot, normalizedValue, maxPrefixCandidates, parsed);

                if (prefixCandidates.Count > 0)
                {
                    return prefixCandidates;
                }
            }

            if (term.Kind == FileSearchTermKind.Text)
            {
                HashSet<int> exactCandidates = new HashSet<int>(snapshot.ExactNameCandidates(normalizedValue));

                if (exactCandidates.Count > 0)
                {
                    return exactCandidates;
                }
            }

            // The sweep covers at most the first 25000 records for short-prefix queries and 50000
            // otherwise; records past that are not seeded by this term.
            int maxSweep = Math.Min(snapshot.Records.Count, parsed.Intent == FileSearchIntent.ShortPrefix ? IntermediatePublishEvery : 50000);

            var fullScan = new HashSet<int>();
            for (int i = 0; i < maxSweep; i++)
            {
                if (TermMatches(snapshot.Records[i], term, parsed))
                {
                    fullScan.Add(i);
                }
            }

            return fullScan;
        }

        /// <summary>
        /// Multi-word seeding returns null for path fields or fewer than two tokens. Tokens of 3 or
        /// more characters are looked up longest first and intersected, skipping those with no
        /// prefix hits; every token, short ones included, then filters the result via TermMatches.
        /// If a value splits into "q3", "annual" and "report", seeds come from "annual" and
        /// "report", and only positions matching all three words remain.
        /// </summary>
        private static HashSet<int> GenerateTokenizedTermCandidates(FileSearchSnapshot snapshot, FileSearchTerm term, ParsedFileSearchQuery parsed)
        {
            if (term.Field == "path")
            {
                return null;
            }

            string[] tokens = GetTermSearchTokens(term, includePhrase: true);
            if (tokens.Length <= 1)
            {
                return null;
            }

            HashSet<int> candidates = null;
            foreach (string token in tokens.OrderByDescending(t => t.Length))
            {
                if (token.Length < 3)
                {
                    continue;
                }

                HashSet<int> tokenCandidates = GetPrefixCandidateSet(snapshot, token, IntermediatePublishEvery, parsed);
                if (tokenCandidates.Count == 0)
                {
                    continue;
                }

                if (candidates == null)
                {
                    candidates = tokenCandidates;
                }
                else
                {
                    candidates.IntersectWith(tokenCandidates);
                }

                // An empty intersection is returned at once, and GenerateTermCandidates then tries
                // its other strategies.
                if (candidates.Count == 0)
                {
                    return candidates;
                }
            }

            // Null when every token was too short or had no prefix hits.
            if (candidates == null)
            {
                return null;
            }

            foreach (string token in tokens)
            {
                FileSearchTerm tokenTerm = new FileSearchTerm
                {
                    Operator = term.Operator,
                    Kind = FileSearchTermKind.Text,
                    Field = term.Field,
                    RawValue = token,
                    NormalizedValue = token
                };
                RetainMatchingCandidates(snapshot, candidates, tokenTerm, parsed);
                if (candidates.Count == 0)
                {
                    break;
                }
            }

            return candidates;
        }

        /// <summary>
        /// Lazy filter that yields only records passing every check in turn: item type, the boolean
        /// term fold, extension, source, path and name filters, exclude filters for files only, the
        /// query's ignored paths and the custom path scope. The ignored-path set is built once per
        /// search.
        /// </summary>
        private IEnumerable<FileSearchRecord> ApplyFinalFilters(IEnumerable<FileSearchRecord> records, ParsedFileSearchQuery parsed, FileSearchQuery query)
        {
            global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet ignoredPathSet =
                new global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet(query.IgnoredPaths);
            foreach (FileSearchRecord record in records)
            {
                FileSearchItemType resolvedItemType = GetEffectiveItemType(record);
                if (parsed.FolderOnly && resolvedItemType != FileSearchItemType.Folder) { continue; }
                if (parsed.FileOnly && resolvedItemType != FileSearchItemType.File) { continue; }
                if (!RecordMatchesTerms(record, parsed)) { continue; }
                if (!string.IsNullOrEmpty(parsed.ExtensionFilter) && !string.Equals(record.Extension, parsed.ExtensionFilter, StringComparison.OrdinalIgnoreCase)) { continue; }
                if (parsed.SourceFilter.HasValue && record.Source != parsed.SourceFilter.Value) { continue; }
                if (!string.IsNullOrEmpty(parsed.PathFilter) && !GetNormalizedPath(record).Contains(parsed.PathFilter)) { continue; }
                if (!string.IsNullOrEmpty(parsed.NameFilter) && !(record.NormalizedName ?? string.Empty).Contains(parsed.NameFilter)) { continue; }
                // Exclude filters apply to files only, so a folder matching one still passes.
                if (resolvedItemType == FileSearchItemType.File && FileSearchUtilities.IsExcludedByFilter(record.FullPath, query.ExcludeFilters)) { continue; }
                if (IsIgnoredFilesystemRecord(record, ignoredPathSet)) { continue; }
                if (!MatchesCustomPathScope(record, query)) { continue; }

                yield return record;
            }
        }

        /// <summary>
        /// Public form of the ignored-path check against the paths carried by a query.
        /// </summary>
        public static bool IsIgnoredByQuery(FileSearchRecord record, FileSearchQuery query)
        {
            return IsIgnoredFilesystemRecord(
                record,
                new global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet(query?.IgnoredPaths));
        }

        /// <summary>
        /// Test entry points that expose the private matching and seeding steps.
        /// </summary>
        internal static bool MatchesParsedQueryForTests(FileSearchRecord record, ParsedFileSearchQuery parsed)
        {
            return RecordMatchesTerms(record, parsed);
        }

        internal static IList<FileSearchRecord> GenerateCandidatesForTests(FileSearchSnapshot snapshot, ParsedFileSearchQuery parsed, FileSearchQuery query)
        {
            return GenerateCandidates(snapshot, parsed, query).ToList();
        }

        /// <summary>
        /// Replaces each candidate with its latest live version and drops those the index resolves
        /// to null, then appends queued live upserts not yet yielded. Appended records skip seeding
        /// but still pass through ApplyFinalFilters after this stage. Records without an Id are
        /// never deduplicated.
        /// </summary>
        private IEnumerable<FileSearchRecord> ApplyLiveOverlay(IEnumerable<FileSearchRecord> records, IList<FileSearchRecord> liveUpserts)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileSearchRecord record in records)
            {
                FileSearchRecord latest = index.ResolveLiveRecord(record);
                if (latest == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(latest.Id))
                {
                    seen.Add(latest.Id);
                }
                yield return latest;
            }

            if (liveUpserts == null)
            {
                yield break;
            }

            foreach (FileSearchRecord record in liveUpserts)
            {
                if (record == null)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(record.Id) || seen.Add(record.Id))
                {
                    yield return record;
                }
            }
        }

        /// <summary>
        /// Checks one term against a record, in priority order: regex or wildcard against name or
        /// path; path field by substring; whole-word text; name field; short-prefix intent; and
        /// finally name, tokens or path. Apart from the regex and path checks, each branch also
        /// accepts a multi-word value whose words match separately.
        /// </summary>
        private static bool TermMatches(FileSearchRecord record, FileSearchTerm term, ParsedFileSearchQuery parsed)
        {
            string name = record.NormalizedName ?? string.Empty;
            string tokens = record.Tokens ?? string.Empty;
            string value = term.NormalizedValue ?? string.Empty;
            if (term.Kind == FileSearchTermKind.Regex || term.Kind == FileSearchTermKind.Wildcard)
            {
                return term.Regex != null && (term.Regex.IsMatch(name) || term.Regex.IsMatch(GetNormalizedPath(record)));
            }
            if (term.Field == "path")
            {
                return GetNormalizedPath(record).Contains(value);
            }
            // Whole-word text terms match the name or one of its tokens entirely, never a part of
            // them or the path; a value of several words needs each word whole.
            if (parsed.WholeWords && term.Kind == FileSearchTermKind.Text)
            {
                // Tokens is treated as a '|'-separated list. For tokens "annual|report", value
                // "report" matches "|annual|report|", but "rep" does not.
                return name == value || ("|" + tokens + "|").Contains("|" + value + "|") || TermTokensMatch(record, term, parsed);
            }
            if (term.Field == "name")
            {
                return name.Contains(value) || tokens.Contains(value) || TermTokensMatch(record, term, parsed);
            }
            if (parsed.Intent == FileSearchIntent.ShortPrefix)
            {
                // Short prefixes must start the name, and the path is not searched.
                return name.StartsWith(value) || tokens.Contains(value) || TermTokensMatch(record, term, parsed);
            }
            return name.Contains(value) || tokens.Contains(value) || GetNormalizedPath(record).Contains(value) || TermTokensMatch(record, term, parsed);
        }

        /// <summary>
        /// Folds terms strictly left to right with no precedence. For A (And), B (Or), C (Not), the
        /// result is ((A || B) &amp;&amp; !C). A leading Not gives the negated match, a leading Or
        /// gives the plain match, and an empty term list matches everything.
        /// </summary>
        private static bool RecordMatchesTerms(FileSearchRecord record, ParsedFileSearchQuery parsed)
        {
            if (parsed == null || parsed.Terms.Count == 0)
            {
                return true;
            }

            bool hasMatch = false;
            bool result = false;
            foreach (FileSearchTerm term in parsed.Terms)
            {
                bool matches = TermMatches(record, term, parsed);
                if (term.Operator == FileSearchBooleanOperator.Not)
                {
                    result = hasMatch ? result && !matches : !matches;
                    hasMatch = true;
                    continue;
                }

                if (term.Operator == FileSearchBooleanOperator.Or)
                {
                    result = hasMatch && result || matches;
                    hasMatch = true;
                    continue;
                }

                result = hasMatch ? result && matches : matches;
                hasMatch = true;
            }

            return !hasMatch || result;
        }

        /// <summary>
        /// Tries each word of a multi-word value as its own text term with the same field and
        /// operator, and all must match. A single-word or phrase value returns false, leaving the
        /// caller's other checks to decide.
        /// </summary>
        private static bool TermTokensMatch(FileSearchRecord record, FileSearchTerm term, ParsedFileSearchQuery parsed)
        {
            string[] tokens = GetTermSearchTokens(term, includePhrase: false);
            if (tokens.Length <= 1)
            {
                return false;
            }

            foreach (string token in tokens)
            {
                FileSearchTerm tokenTerm = new FileSearchTerm
                {
                    Operator = term.Operator,
                    Kind = FileSearchTermKind.Text,
                    Field = term.Field,
                    RawValue = token,
                    NormalizedValue = token
                };

                if (!TermMatches(record, tokenTerm, parsed))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the words of a term for tokenized matching. The result is empty for regex,
        /// wildcard, fields other than name, and phrases unless includePhrase is set. RawValue is
        /// preferred over NormalizedValue, and duplicates are removed ordinally when there are
        /// several words.
        /// </summary>
        private static string[] GetTermSearchTokens(FileSearchTerm term, bool includePhrase)
        {
            if (term == null || term.Kind == FileSearchTermKind.Regex || term.Kind == FileSearchTermKind.Wildcard)
            {
                return new string[0];
            }

            if (term.Kind == FileSearchTermKind.Phrase && !includePhrase)
            {
                return new string[0];
            }

            if (!string.IsNullOrEmpty(term.Field) && term.Field != "name")
            {
                return new string[0];
            }

            string[] tokens = FileSearchUtilities.Tokenize(
                !string.IsNullOrEmpty(term.RawValue) ? term.RawValue : term.NormalizedValue);
            return tokens.Length <= 1 ? tokens : tokens.Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Records without a stored normalized path are normalized again on every call.
        /// </summary>
        private static string GetNormalizedPath(FileSearchRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(record.NormalizedPath))
            {
                return FileSearchUtilities.NormalizeForSearch(record.FullPath ?? string.Empty);
            }

            return record.NormalizedPath;
        }

        /// <summary>
        /// Called once per record, so the scope entry is looked up again each time.
        /// </summary>
        private static bool MatchesCustomPathScope(FileSearchRecord record, FileSearchQuery query)
        {
            // With no keyword at the start of the query text, no scope applies and every record
            // passes. Otherwise a record passes only if it lies in that custom path.
            CustomPathData path = FindCustomPathScope(query);
            if (path == null)
            {
                return true;
            }

            // The folder itself or what lies below it; a sibling that only shares the name's start
            // ("Docs2" for "Docs") is outside.
            string fullPath = record.FullPath ?? string.Empty;
            // Trailing separators are trimmed, so "D:\Docs\" and "D:\Docs" behave the same, and
            // children under both "\" and "/" pass.
            string folder = path.CustomPath.TrimEnd('\\', '/');
            return fullPath.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first entry whose keyword is the first word of the query text decides the scope.
        /// Later entries are not consulted, even if they would also match.
        /// </summary>
        private static CustomPathData FindCustomPathScope(FileSearchQuery query)
        {
            // Null custom paths or empty query text means no scope applies.
            if (query.CustomPaths == null || string.IsNullOrEmpty(query.Text))
            {
                return null;
            }

            foreach (CustomPathData path in query.CustomPaths)
            {
                if (path == null || string.IsNullOrWhiteSpace(path.Keyword) || string.IsNullOrWhiteSpace(path.CustomPath))
                {
                    continue;
                }

                // Entries with a blank keyword or path are skipped. For keyword "docs", the texts
                // "docs report" and "Docs" match, but "docsreport" does not, because the next
                // character must be whitespace or the end of the text.
                if (query.Text.StartsWith(path.Keyword, StringComparison.OrdinalIgnoreCase) &&
                    (query.Text.Length == path.Keyword.Length || char.IsWhiteSpace(query.Text[path.Keyword.Length])))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Only filesystem-backed records can be ignored; a null set or null record means not
        /// ignored.
        /// </summary>
        private static bool IsIgnoredFilesystemRecord(
            FileSearchRecord record,
            global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet ignoredPathSet)
        {
            return record != null
                && IsFilesystemBackedSource(record.Source)
                && ignoredPathSet != null
                && ignoredPathSet.IsIgnored(record.FullPath);
        }

        /// <summary>
        /// The three sources whose records carry paths on disk.
        /// </summary>
        private static bool IsFilesystemBackedSource(FileSearchSource source)
        {
            return source == FileSearchSource.LocalFixed
                || source == FileSearchSource.LocalRemovable
                || source == FileSearchSource.DriveLocalMirror;
        }

        /// <summary>
        /// Replaces the entry with the same name. An idle update reporting zero keeps a positive
        /// previous count, and a DateTime.MinValue time, treated as unset, inherits the previous
        /// time. For example, a previous count of 5000 and an idle update with 0 still shows 5000.
        /// </summary>
        private void SetSourceStatus(FileSearchSourceStatus status)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.Name))
            {
                return;
            }

            lock (this.statusLock)
            {
                // Keep the previously committed count when a later idle update
                // reports zero items.
                FileSearchSourceStatus previous = this.sourceStatuses.FirstOrDefault(s =>
                    string.Equals(s.Name, status.Name, StringComparison.OrdinalIgnoreCase));
                if (previous != null)
                {
                    if (!status.IsIndexing && status.IndexedItems == 0 && previous.IndexedItems > 0)
                    {
                        status.IndexedItems = previous.IndexedItems;
                    }

                    if (status.LastUpdatedUtc == DateTime.MinValue)
                    {
                        status.LastUpdatedUtc = previous.LastUpdatedUtc;
                    }
                }

                this.sourceStatuses.RemoveAll(s => string.Equals(s.Name, status.Name, StringComparison.OrdinalIgnoreCase));
                this.sourceStatuses.Add(status);
            }
        }

        /// <summary>
        /// Case-insensitive removal by name; blank names are ignored.
        /// </summary>
        private void RemoveSourceStatus(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            lock (this.statusLock)
            {
                this.sourceStatuses.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Callback passed to the volume indexer and the helper client for their progress reports.
        /// </summary>
        private void UpdateSourceStatus(FileSearchSourceStatus status)
        {
            this.SetSourceStatus(status);
        }

        /// <summary>
        /// Marks every source idle with the current time, and progress wording is reset by
        /// GetIdleSourceMessage.
        /// </summary>
        private void MarkSourcesIdle()
        {
            lock (this.statusLock)
            {
                foreach (FileSearchSourceStatus status in this.sourceStatuses)
                {
                    status.IsIndexing = false;
                    status.LastUpdatedUtc = DateTime.UtcNow;
                    status.Message = GetIdleSourceMessage(status.Message);
                }
            }
        }

        /// <summary>
        /// Blank messages, or ones containing a progress word such as "Scanning", become "Ready";
        /// others, such as "Saved checkpoint", are kept.
        /// </summary>
        private static string GetIdleSourceMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Ready";
            }

            if (message.IndexOf("Scanning", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Reconciling", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Receiving", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Streaming", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Enumerating", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Ready";
            }

            return message;
        }

        /// <summary>
        /// Field-by-field copy so GetStatus callers cannot change the shared entries.
        /// </summary>
        private static FileSearchSourceStatus CloneStatus(FileSearchSourceStatus status)
        {
            return new FileSearchSourceStatus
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
        /// Cancels earlier subscriptions, drops the pending flush timer, records the new live
        /// settings and subscribes per eligible drive and for the Drive roots. Changes still queued
        /// stay in the pending maps until the next change schedules a new flush. Setup errors are
        /// logged, and subscriptions that had already started keep running.
        /// </summary>
        private void StartLiveWatchers(bool includeRemovableDrives, IEnumerable<string> ignoredPaths = null)
        {
            try
            {
                CancellationTokenSource oldCts = Interlocked.Exchange(ref this.liveUpdateCts, new CancellationTokenSource());
                if (oldCts != null)
                {
                    oldCts.Cancel();
                    oldCts.Dispose();
                }
                Timer oldFlushTimer = Interlocked.Exchange(ref this.liveUpdateFlushTimer, null);
                if (oldFlushTimer != null)
                {
                    oldFlushTimer.Dispose();
                }
                // Reset so the next queued change creates a fresh timer.
                this.liveFlushScheduled = false;

                CancellationToken token = this.liveUpdateCts.Token;
                this.liveIncludeRemovableDrives = includeRemovableDrives;
                this.liveGoogleDriveRoots = GoogleDrivePathManager.GetAllGoogleDrivePaths();
                this.liveIgnoredPathSet = new global::Thyme.FileSearch.Contracts.FileSearchIgnoredPathSet(ignoredPaths);
                // The normalized list is what the helper and IsIndexableLocalPath receive; the set
                // answers the IsIgnored checks.
                this.liveIgnoredPaths = this.liveIgnoredPathSet.NormalizedPaths;

                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (!drive.IsReady)
                    {
                        continue;
                    }

                    // Fixed drives are always watched; removable ones only when this watch
                    // includes them.
                    if (drive.DriveType != DriveType.Fixed && !(includeRemovableDrives && drive.DriveType == DriveType.Removable))
                    {
                        continue;
                    }

                    this.TryStartPrivilegedDeltaSource(drive, token);
                }

                this.TryStartGoogleDriveDeltaSources(this.liveGoogleDriveRoots, token);
            }
            catch (Exception ex)
            {
                Log.Warning("[FileSearch] Live watcher setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes to path changes for the drive's top-level folders. Returns false when the
        /// helper cannot enumerate the drive, when no folder qualifies, or on an exception. Returns
        /// true as soon as the subscription task is queued, not when the subscription succeeds.
        /// </summary>
        private bool TryStartPrivilegedDeltaSource(DriveInfo drive, CancellationToken token)
        {
            try
            {
                if (this.privilegedClient == null || !this.privilegedClient.CanEnumerate(drive, drive.DriveType == DriveType.Removable))
                {
                    this.SetSourceStatus(new FileSearchSourceStatus
                    {
                        Name = drive.Name,
                        Capability = FileSearchCapability.NtfsJournal,
                        IsIndexing = false,
                        Message = "Helper service unavailable; live updates disabled"
                    });
                    return false;
                }

                List<string> roots = this.GetLocalLiveWatchRoots(drive);
                if (roots.Count == 0)
                {
                    return false;
                }

                this.SetSourceStatus(new FileSearchSourceStatus
                {
                    Name = drive.Name,
                    Capability = FileSearchCapability.FileSystemWatcher,
                    IsIndexing = false,
                    Message = "Service live updates active"
                });

                // Runs on the thread pool; a false result while not cancelled sets the drive
                // status to stopped.
                Task.Run(() =>
                {
                    FileSearchSource source = drive.DriveType == DriveType.Removable
                        ? FileSearchSource.LocalRemovable
                        : FileSearchSource.LocalFixed;
                    bool subscribed = this.privilegedClient.TrySubscribePathDeltas(
                        roots,
                        source,
                        this.ApplyJournalDelta,
                        token,
                        this.liveIgnoredPaths);

                    if (!subscribed && !token.IsCancellationRequested)
                    {
                        this.SetSourceStatus(new FileSearchSourceStatus
                        {
                            Name = drive.Name,
                            Capability = FileSearchCapability.FileSystemWatcher,
                            IsIndexing = false,
                            Message = "Service live updates stopped"
                        });
                    }
                }, token);

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[FileSearch] Privileged live updates unavailable for " + drive.Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Collects first-level folders of the drive root that pass the indexability check. An
        /// enumeration error is logged, and the folders found so far are returned.
        /// </summary>
        private List<string> GetLocalLiveWatchRoots(DriveInfo drive)
        {
            var roots = new List<string>();
            try
            {
                foreach (DirectoryInfo directory in drive.RootDirectory.EnumerateDirectories())
                {
                    if (LocalVolumeIndexer.IsIndexableLocalPath(directory.FullName, drive, this.liveGoogleDriveRoots, this.liveIgnoredPaths))
                    {
                        roots.Add(directory.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[FileSearch] Could not enumerate live watcher roots for " + drive.Name + ": " + ex.Message);
            }

            return roots;
        }

        /// <summary>
        /// Starts one subscription task for every Drive root not on the ignored list. Each root's
        /// status is set only when that subscription fails while not cancelled.
        /// </summary>
        private bool TryStartGoogleDriveDeltaSources(IList<string> roots, CancellationToken token)
        {
            if (roots == null || roots.Count == 0)
            {
                return false;
            }

            var activeRoots = roots
                .Where(root => !this.liveIgnoredPathSet.IsIgnored(root))
                .ToList();
            if (activeRoots.Count == 0)
            {
                return false;
            }

            try
            {
                Task.Run(() =>
                {
                    bool subscribed = this.privilegedClient.TrySubscribePathDeltas(
                        activeRoots,
                        FileSearchSource.DriveLocalMirror,
                        this.ApplyJournalDelta,
                        token,
                        this.liveIgnoredPaths);

                    if (!subscribed && !token.IsCancellationRequested)
                    {
                        foreach (string root in activeRoots)
                        {
                            this.SetSourceStatus(new FileSearchSourceStatus
                            {
                                Name = root,
                                Capability = FileSearchCapability.FileSystemWatcher,
                                IsIndexing = false,
                                Message = "Service live updates stopped"
                            });
                        }
                    }
                }, token);

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[FileSearch] Google Drive live updates unavailable: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Queues a live upsert. FlushLiveUpdates persists and applies queued
        /// upserts and deletes together.
        /// </summary>
        private void ApplyLiveUpsert(FileSearchRecord record)
        {
            // Out-of-scope records are dropped before locking, and the latest record per Id wins.
            if (record == null)
            {
                return;
            }

            if (!IsLiveIndexableRecord(record))
            {
                return;
            }

            lock (this.liveUpdateLock)
            {
                this.pendingLiveDeletes.Remove(record.Id);
                this.pendingLiveUpserts[record.Id] = record;
                this.ScheduleLiveUpdateFlush();
            }
        }

        /// <summary>
        /// Cancels any queued upsert for the Id and queues its deletion.
        /// </summary>
        private void ApplyLiveDelete(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            lock (this.liveUpdateLock)
            {
                this.pendingLiveUpserts.Remove(id);
                this.pendingLiveDeletes.Add(id);
                this.ScheduleLiveUpdateFlush();
            }
        }

        /// <summary>
        /// Always called under liveUpdateLock. The first change after a flush arms the timer for
        /// 2000 ms, and later changes only join the batch. For example, changes at 0, 0.5 and 1.5
        /// seconds all flush together at about 2 seconds.
        /// </summary>
        private void ScheduleLiveUpdateFlush()
        {
            if (this.liveFlushScheduled)
            {
                return;
            }

            this.liveFlushScheduled = true;
            if (this.liveUpdateFlushTimer == null)
            {
                this.liveUpdateFlushTimer = new Timer(_ => this.FlushLiveUpdates(), null, 2000, Timeout.Infinite);
            }
            else
            {
                this.liveUpdateFlushTimer.Change(2000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Takes the whole batch under the lock and clears it, then writes deletes and upserts to
        /// the store before applying both to the index. Because an Id is in only one collection,
        /// deleting first never removes a record that the same batch upserts.
        /// </summary>
        private void FlushLiveUpdates()
        {
            List<FileSearchRecord> upserts;
            List<string> deletes;
            lock (this.liveUpdateLock)
            {
                upserts = this.pendingLiveUpserts.Values.ToList();
                deletes = this.pendingLiveDeletes.ToList();
                this.pendingLiveUpserts.Clear();
                this.pendingLiveDeletes.Clear();
                this.liveFlushScheduled = false;
            }

            if (deletes.Count > 0)
            {
                this.store.DeleteBatch(deletes);
            }
            if (upserts.Count > 0)
            {
                this.store.UpsertBatch(upserts);
            }

            // The status line changes only when the index reports that something changed.
            if (this.index.ApplyChanges(deletes, upserts))
            {
                this.statusMessage = string.Format("Ready ({0} live updates applied)", upserts.Count + deletes.Count);
            }
        }

        /// <summary>
        /// Drive mirror records need only the ignored-path check, other non-local sources always
        /// pass, and local ones go through IsLiveIndexablePath.
        /// </summary>
        private bool IsLiveIndexableRecord(FileSearchRecord record)
        {
            // Drive mirror records only need the ignored-path check.
            if (record.Source == FileSearchSource.DriveLocalMirror)
            {
                return !this.liveIgnoredPathSet.IsIgnored(record.FullPath);
            }

            if (record.Source != FileSearchSource.LocalFixed && record.Source != FileSearchSource.LocalRemovable)
            {
                return true;
            }

            return IsLiveIndexablePath(record.FullPath);
        }

        /// <summary>
        /// Applies the live drive rules: a blank path, a drive that is not ready, a drive type
        /// outside the watch, or any exception gives false.
        /// </summary>
        private bool IsLiveIndexablePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(path));
                if (!drive.IsReady)
                {
                    return false;
                }

                if (drive.DriveType != DriveType.Fixed && !(this.liveIncludeRemovableDrives && drive.DriveType == DriveType.Removable))
                {
                    return false;
                }

                return LocalVolumeIndexer.IsIndexableLocalPath(path, drive, this.liveGoogleDriveRoots, this.liveIgnoredPaths);
            }
            catch
            {
                return false;
            }
        }

        private void ApplyJournalDelta(global::Thyme.FileSearch.Contracts.JournalDeltaDto delta)
        {
            if (delta == null)
            {
                return;
            }

            // A delete needs only the record Id.
            if (delta.Kind == global::Thyme.FileSearch.Contracts.JournalDeltaKind.Delete)
            {
                this.ApplyLiveDelete(delta.RecordId);
                return;
            }

            // Delete deltas carry only the Id. Every other kind is converted to a full record and
            // queued as an upsert.
            FileSearchRecord record = PrivilegedFileSearchClient.ToRecord(delta.Record);
            // Shortcut folders are reclassified before queuing, so live records match those from a
            // rebuild.
            ReclassifyDriveFolderShortcutIfNeeded(record);
            this.ApplyLiveUpsert(record);
        }

        /// <summary>
        /// Forces an LOH compaction and a full blocking collection right after a large
        /// index snapshot is rebuilt, so memory held by the old arrays is reclaimed.
        /// </summary>
        private static void CompactManagedMemoryAfterLargeIndexMutation()
        {
            // CompactOnce applies to the next blocking full collection and then reverts to the
            // default; the forced compacting collection below is that collection.
            try
            {
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                    System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            }
            catch
            {
                // Memory compaction is best-effort; fall back to a plain collection.
                GC.Collect();
            }
        }

        // ---- Diagnostic helpers ----
        // Calls to the [Conditional("DEBUG")] methods are removed when DEBUG is undefined.

        private static string FormatTerms(IEnumerable<FileSearchTerm> terms)
        {
            // Joins each term's FormatTerm text with commas; null gives an empty string.
            if (terms == null) return string.Empty;
            return string.Join(",", terms.Select(FormatTerm));
        }

        private static string FormatTerm(FileSearchTerm term)
        {
            // Example: an And Text term on field "name" with value "report" gives
            // "And/Text/name:report"; values over 48 characters are clipped.
            if (term == null) return "<null>";
            string field = string.IsNullOrEmpty(term.Field) ? string.Empty : term.Field + ":";
            return string.Format("{0}/{1}/{2}{3}", term.Operator, term.Kind, field, Clip(term.NormalizedValue ?? term.RawValue ?? string.Empty, 48));
        }

        private static string Clip(string value, int maxLength)
        {
            // A 60-character value becomes its first 48 characters plus "...", and null becomes an
            // empty string.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength) return value ?? string.Empty;
            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Logging errors are swallowed so diagnostics never affect a search.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogSearchDebug(string message)
        {
            try { Log.Info(message); } catch { }
        }

        /// <summary>
        /// Reports private, working-set and managed heap sizes in whole megabytes, using integer
        /// division.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogMemory(string phase, string source, int indexedCount)
        {
            try
            {
                using (Process proc = Process.GetCurrentProcess())
                {
                    Log.Info(string.Format(
                        "[FileSearch][Memory] phase={0}; source={1}; indexed={2}; private_mb={3}; working_mb={4}; gc_heap_mb={5}",
                        phase,
                        source ?? string.Empty,
                        indexedCount,
                        proc.PrivateMemorySize64 / 1024L / 1024L,
                        proc.WorkingSet64 / 1024L / 1024L,
                        GC.GetTotalMemory(false) / 1024L / 1024L));
                }
            }
            catch { }
        }

        /// <summary>
        /// The state argument is not used; every change triggers the same cleanup.
        /// </summary>
        private void OnGoogleDriveAuthenticationStateChanged(GoogleDriveAuthenticationState state)
        {
            this.RequestDriveMetadataRefresh();
        }

        /// <summary>
        /// Returns the values of the ignored-path preference entries, skipping null entries and
        /// blank values; no preferences give an empty list.
        /// </summary>
        private static IList<string> GetIgnoredPathValues(ReactionFileExplorerPrefs prefs)
        {
            if (prefs?.IgnoredPathList == null)
            {
                return new List<string>();
            }

            return prefs.IgnoredPathList
                .Where(path => path != null && !string.IsNullOrWhiteSpace(path.Value))
                .Select(path => path.Value)
                .ToList();
        }

        /// <summary>
        /// Returns the preferences of the first file explorer reaction whose Prefs has that type,
        /// or null if there is none or if reading them throws.
        /// </summary>
        private static ReactionFileExplorerPrefs GetFileExplorerPrefs()
        {
            try
            {
                return Thyme.Reactions?
                    .OfType<ReactionFileExplorer>()
                    .Select(reaction => reaction.Prefs as ReactionFileExplorerPrefs)
                    .FirstOrDefault(prefs => prefs != null);
            }
            catch
            {
                return null;
            }
        }
    }
}
