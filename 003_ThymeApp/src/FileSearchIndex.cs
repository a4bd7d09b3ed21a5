/*
 * Keeps an in-memory file search index keyed by record Id, ignoring case, with durable records
 * plus a live overlay of pending upserts and deletes. Bulk methods change the durable records and
 * publish a fresh snapshot of them together with rebuilt counts. ApplyChanges edits only the
 * overlay and adjusts the counts in place, so Snapshot stays unchanged until a later bulk publish.
 * Readers take the volatile Snapshot and CountSnapshot without locking and call ResolveLiveRecord
 * or LiveUpsertsSnapshot to apply the overlay to what they see. All mutations run under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ThymeApp
{
    public class FileSearchIndex
    {
        /// <summary>
        /// Guards every collection and counter below; the two volatile snapshots are replaced whole
        /// while it is held and read without it.
        /// </summary>
        private readonly object sync = new object();
        private readonly Dictionary<string, FileSearchRecord> records = new Dictionary<string, FileSearchRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Overlay of changed records that differ from their durable copy or have none; it takes
        /// precedence over records in counts and in ResolveLiveRecord.
        /// </summary>
        private readonly Dictionary<string, FileSearchRecord> liveUpserts = new Dictionary<string, FileSearchRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids hidden by the overlay; ApplyChanges adds an Id here only when records holds it.
        /// </summary>
        private readonly HashSet<string> liveDeletes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced with a new object on each publish and never mutated afterwards, so readers can
        /// take the reference without the lock.
        /// </summary>
        private volatile FileSearchSnapshot snapshot = FileSearchSnapshot.Empty;
        private volatile FileSearchCountSnapshot countSnapshot = FileSearchCountSnapshot.Empty;
        /// <summary>
        /// Counts over the effective view: durable records minus live deletes, with live upserts
        /// replacing or adding records. RebuildCountsNoLock recomputes them fully; ApplyChanges
        /// adjusts them one record at a time.
        /// </summary>
        private int indexedItems;
        private int availableItems;
        /// <summary>
        /// Effective records per non-blank VolumeOrAccountId; a scope whose count would fall to
        /// zero is removed instead.
        /// </summary>
        private readonly Dictionary<string, int> indexedByScope = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public FileSearchSnapshot Snapshot => snapshot;
        public FileSearchCountSnapshot CountSnapshot => countSnapshot;

        /// <summary>
        /// Drops the overlay along with the durable records, so afterwards the counts match the new
        /// set exactly. Records with a null or empty Id are skipped, and for duplicate Ids the last
        /// one wins.
        /// </summary>
        public void ReplaceAll(IEnumerable<FileSearchRecord> newRecords)
        {
            lock (sync)
            {
                records.Clear();
                liveUpserts.Clear();
                liveDeletes.Clear();

                if (newRecords != null)
                {
                    foreach (var rec in newRecords)
                    {
                        if (!string.IsNullOrEmpty(rec.Id))
                        {
                            records[rec.Id] = rec;
                        }
                    }
                }

                PublishSnapshot();
            }
        }

        /// <summary>
        /// Adds or replaces durable records by Id, then republishes. The overlay is kept, so a live
        /// upsert or delete for the same Id still overrides the new durable record in counts.
        /// </summary>
        public void Upsert(IEnumerable<FileSearchRecord> batch)
        {
            if (batch == null)
            {
                return;
            }

            lock (sync)
            {
                foreach (var rec in batch)
                {
                    if (!string.IsNullOrEmpty(rec.Id))
                    {
                        records[rec.Id] = rec;
                    }
                }

                PublishSnapshot();
            }
        }

        /// <summary>
        /// Works like Upsert but does not publish, so several batches can be merged before one
        /// PublishPendingIndexChanges call. Until that call, Snapshot and CountSnapshot are stale.
        /// Null items are skipped.
        /// </summary>
        internal void UpsertDeferred(IEnumerable<FileSearchRecord> batch)
        {
            if (batch == null)
            {
                return;
            }

            lock (sync)
            {
                foreach (var rec in batch)
                {
                    if (!string.IsNullOrEmpty(rec?.Id))
                    {
                        records[rec.Id] = rec;
                    }
                }
            }
        }

        /// <summary>
        /// Publishes what UpsertDeferred accumulated, building the snapshot list once however many
        /// batches came before.
        /// </summary>
        internal void PublishPendingIndexChanges()
        {
            lock (sync)
            {
                PublishSnapshot();
            }
        }

        /// <summary>
        /// Records changes in the overlay only, leaving durable records and Snapshot alone. Each
        /// Id's effective record is captured before and after its change, and the counts move by
        /// the difference. Returns true only when some effective record changed, and only then
        /// publishes a new CountSnapshot.
        /// </summary>
        public bool ApplyChanges(
            IEnumerable<string> deleteIds,
            IEnumerable<FileSearchRecord> upserts)
        {
            bool changed = false;
            lock (sync)
            {
                if (deleteIds != null)
                {
                    foreach (var id in deleteIds)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            continue;
                        }

                        var before = GetEffectiveRecordNoLock(id);
                        liveUpserts.Remove(id);
                        // A deleted durable Id must be remembered so it stays hidden. An Id that
                        // existed only as a live upsert is fully gone once removed above.
                        if (records.ContainsKey(id))
                        {
                            liveDeletes.Add(id);
                        }
                        else
                        {
                            liveDeletes.Remove(id);
                        }

                        var after = GetEffectiveRecordNoLock(id);
                        changed |= ApplyCountDeltaNoLock(before, after);
                    }
                }

                if (upserts != null)
                {
                    foreach (var rec in upserts)
                    {
                        if (string.IsNullOrEmpty(rec?.Id))
                        {
                            continue;
                        }

                        var before = GetEffectiveRecordNoLock(rec.Id);
                        liveDeletes.Remove(rec.Id);
                        // An upsert equal to the durable copy clears the overlay entry instead of
                        // storing a duplicate. For example, a file renamed and then renamed back
                        // ends with no overlay entry.
                        if (records.TryGetValue(rec.Id, out var durableRecord)
                            && RecordsEquivalent(durableRecord, rec))
                        {
                            liveUpserts.Remove(rec.Id);
                        }
                        else
                        {
                            liveUpserts[rec.Id] = rec;
                        }

                        var after = GetEffectiveRecordNoLock(rec.Id);
                        changed |= ApplyCountDeltaNoLock(before, after);
                    }
                }

                if (changed)
                {
                    PublishCountSnapshotNoLock();
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns a copy so callers can iterate without the lock. The result is null, not an empty
        /// list, when nothing is pending.
        /// </summary>
        public IList<FileSearchRecord> LiveUpsertsSnapshot()
        {
            lock (sync)
            {
                return liveUpserts.Count == 0
                    ? null
                    : liveUpserts.Values.ToList();
            }
        }

        /// <summary>
        /// Maps a snapshot record to its effective form: null when deleted live, the overlay
        /// version when upserted live, otherwise the same instance. Records without an Id pass
        /// through unchanged.
        /// </summary>
        public FileSearchRecord ResolveLiveRecord(FileSearchRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.Id))
            {
                return record;
            }

            lock (sync)
            {
                if (liveDeletes.Contains(record.Id))
                {
                    return null;
                }

                return liveUpserts.TryGetValue(record.Id, out var live) ? live : record;
            }
        }

        /// <summary>
        /// Replaces the durable records of one source and scope (scope matched ignoring case) with
        /// batch. Overlay entries for that scope are dropped too, so earlier live changes do not
        /// hide or override the new records.
        /// </summary>
        public void ReplaceScope(FileSearchSource source, string scopeId, IEnumerable<FileSearchRecord> batch)
        {
            lock (sync)
            {
                // Must run before RemoveScopeRecords, because it finds live deletes by looking
                // them up in records, which still hold the scope's durable records here.
                RemoveLiveScopeRecords(source, scopeId);
                RemoveScopeRecords(source, scopeId);

                if (batch != null)
                {
                    foreach (var rec in batch)
                    {
                        if (!string.IsNullOrEmpty(rec?.Id))
                        {
                            records[rec.Id] = rec;
                        }
                    }
                }

                PublishSnapshot();
            }
        }

        /// <summary>
        /// Removes every durable and overlay record of source. Overlay cleanup runs first for the
        /// same reason as in ReplaceScope: live deletes are matched through records.
        /// </summary>
        public void DeleteSource(FileSearchSource source)
        {
            lock (sync)
            {
                RemoveLiveSourceRecords(source);
                foreach (var id in records.Where(pair => pair.Value.Source == source).Select(pair => pair.Key).ToList())
                {
                    records.Remove(id);
                }

                PublishSnapshot();
            }
        }

        /// <summary>
        /// Keeps only the listed scopes of source, and a null list removes all of it. A null
        /// VolumeOrAccountId is matched as an empty string, both here and in the overlay cleanup.
        /// </summary>
        public void DeleteSourceScopesExcept(
            FileSearchSource source,
            IEnumerable<string> retainedScopeIds)
        {
            var retainedScopes = new HashSet<string>(
                retainedScopeIds ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            lock (sync)
            {
                RemoveLiveSourceScopesExcept(source, retainedScopes);
                foreach (var id in records
                    .Where(pair => pair.Value.Source == source
                        && !retainedScopes.Contains(pair.Value.VolumeOrAccountId ?? string.Empty))
                    .Select(pair => pair.Key)
                    .ToList())
                {
                    records.Remove(id);
                }

                PublishSnapshot();
            }
        }

        /// <summary>
        /// Removes the Ids from the durable records and from both overlay sets, then republishes so
        /// counts are rebuilt from scratch.
        /// </summary>
        public void Delete(IEnumerable<string> ids)
        {
            if (ids == null)
            {
                return;
            }

            lock (sync)
            {
                foreach (var id in ids)
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        records.Remove(id);
                        liveUpserts.Remove(id);
                        liveDeletes.Remove(id);
                    }
                }

                PublishSnapshot();
            }
        }

        /// <summary>
        /// The snapshot holds durable records only; overlay changes reach readers through
        /// ResolveLiveRecord and LiveUpsertsSnapshot. Rebuilding the counts from the full effective
        /// view replaces any adjustments made by ApplyChanges.
        /// </summary>
        private void PublishSnapshot()
        {
            snapshot = new FileSearchSnapshot(records.Values.ToList(), DateTime.UtcNow);
            RebuildCountsNoLock();
        }

        /// <summary>
        /// The first loop covers durable Ids, substituting overlay versions and skipping live
        /// deletes. The second adds live upserts that have no durable record, so each Id is counted
        /// at most once.
        /// </summary>
        private void RebuildCountsNoLock()
        {
            indexedItems = 0;
            availableItems = 0;
            indexedByScope.Clear();
            foreach (var pair in records)
            {
                if (liveDeletes.Contains(pair.Key))
                {
                    continue;
                }

                AddCountNoLock(liveUpserts.TryGetValue(pair.Key, out var live) ? live : pair.Value);
            }

            foreach (var pair in liveUpserts)
            {
                if (!records.ContainsKey(pair.Key))
                {
                    AddCountNoLock(pair.Value);
                }
            }

            PublishCountSnapshotNoLock();
        }

        /// <summary>
        /// A live delete wins over a live upsert, which wins over the durable record. Null means
        /// the Id is absent from the effective view.
        /// </summary>
        private FileSearchRecord GetEffectiveRecordNoLock(string id)
        {
            if (string.IsNullOrEmpty(id) || liveDeletes.Contains(id))
            {
                return null;
            }

            return liveUpserts.TryGetValue(id, out var live)
                ? live
                : (records.TryGetValue(id, out var durable) ? durable : null);
        }

        /// <summary>
        /// Example: before null and after an available record in scope D gives indexed +1,
        /// available +1 and D +1. A change that only flips IsAvailable from true to false nets
        /// available -1 and leaves indexed and D unchanged.
        /// </summary>
        private bool ApplyCountDeltaNoLock(FileSearchRecord before, FileSearchRecord after)
        {
            if (RecordsEquivalent(before, after))
            {
                return false;
            }

            RemoveCountNoLock(before);
            AddCountNoLock(after);
            return true;
        }

        private void AddCountNoLock(FileSearchRecord record)
        {
            if (record == null)
            {
                return;
            }

            indexedItems++;
            if (record.IsAvailable)
            {
                availableItems++;
            }

            // Records with a blank scope count in the totals but in no scope entry.
            var scope = record.VolumeOrAccountId;
            if (string.IsNullOrWhiteSpace(scope))
            {
                return;
            }

            indexedByScope.TryGetValue(scope, out var current);
            indexedByScope[scope] = current + 1;
        }

        private void RemoveCountNoLock(FileSearchRecord record)
        {
            if (record == null)
            {
                return;
            }

            // Clamped at zero so that removing a record that was never added cannot make the
            // counts negative.
            indexedItems = Math.Max(0, indexedItems - 1);
            if (record.IsAvailable)
            {
                availableItems = Math.Max(0, availableItems - 1);
            }

            var scope = record.VolumeOrAccountId;
            // An unknown scope is ignored rather than stored with a negative count.
            if (string.IsNullOrWhiteSpace(scope) || !indexedByScope.TryGetValue(scope, out var current))
            {
                return;
            }

            if (current <= 1)
            {
                indexedByScope.Remove(scope);
            }
            else
            {
                indexedByScope[scope] = current - 1;
            }
        }

        private void PublishCountSnapshotNoLock()
        {
            // Copies the scope dictionary so later edits under the lock do not show through to
            // readers of the published snapshot.
            countSnapshot = new FileSearchCountSnapshot(
                indexedItems,
                availableItems,
                new Dictionary<string, int>(indexedByScope, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares fields to decide whether a change is visible. Id, ParentPath, NormalizedName,
        /// NormalizedPath and Tokens are not compared. FullPath, Extension and scope ignore case;
        /// DisplayName and DriveResourceId do not.
        /// </summary>
        private static bool RecordsEquivalent(FileSearchRecord left, FileSearchRecord right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            return string.Equals(left.FullPath, right.FullPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.DisplayName, right.DisplayName, StringComparison.Ordinal)
                && string.Equals(left.Extension, right.Extension, StringComparison.OrdinalIgnoreCase)
                && left.ItemType == right.ItemType
                && left.Source == right.Source
                && left.IsAvailable == right.IsAvailable
                && left.SizeBytes == right.SizeBytes
                && left.ModifiedUtc == right.ModifiedUtc
                && left.CreatedUtc == right.CreatedUtc
                && string.Equals(left.VolumeOrAccountId, right.VolumeOrAccountId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.DriveResourceId, right.DriveResourceId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Calls are compiled out unless DEBUG is defined. Sizes are whole megabytes from integer
        /// division, so 157,286,400 bytes becomes 150.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogMemory(string phase, int indexedCount)
        {
            try
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    Log.Info(string.Format(
                        "[FileSearch][Memory] phase={0}; source=index; indexed={1}; private_mb={2}; working_mb={3}; gc_heap_mb={4}",
                        phase,
                        indexedCount,
                        current.PrivateMemorySize64 / 1024 / 1024,
                        current.WorkingSet64 / 1024 / 1024,
                        GC.GetTotalMemory(false) / 1024 / 1024));
                }
            }
            catch
            {
                // Memory diagnostics are debug-only and must never affect indexing.
            }
        }

        /// <summary>
        /// Ids are collected into a list before removal because a Dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private void RemoveScopeRecords(FileSearchSource source, string scopeId)
        {
            foreach (var id in records
                .Where(pair => pair.Value.Source == source &&
                    string.Equals(pair.Value.VolumeOrAccountId, scopeId, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key)
                .ToList())
            {
                records.Remove(id);
            }
        }

        /// <summary>
        /// Overlay upserts are matched by their own source and scope. Live deletes carry no record,
        /// so they are matched through the durable record with the same Id.
        /// </summary>
        private void RemoveLiveScopeRecords(FileSearchSource source, string scopeId)
        {
            foreach (var id in liveUpserts
                .Where(pair => pair.Value.Source == source &&
                    string.Equals(pair.Value.VolumeOrAccountId, scopeId, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key)
                .ToList())
            {
                liveUpserts.Remove(id);
            }

            foreach (var id in liveDeletes.Where(pair => records.TryGetValue(pair, out var record) &&
                    record.Source == source &&
                    string.Equals(record.VolumeOrAccountId, scopeId, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                liveDeletes.Remove(id);
            }
        }

        /// <summary>
        /// Same matching as RemoveLiveScopeRecords, but across every scope of the source.
        /// </summary>
        private void RemoveLiveSourceRecords(FileSearchSource source)
        {
            foreach (var id in liveUpserts
                .Where(pair => pair.Value.Source == source)
                .Select(pair => pair.Key)
                .ToList())
            {
                liveUpserts.Remove(id);
            }

            foreach (var id in liveDeletes.Where(id => records.TryGetValue(id, out var record) && record.Source == source)
                .ToList())
            {
                liveDeletes.Remove(id);
            }
        }

        /// <summary>
        /// Same matching as DeleteSourceScopesExcept, applied to the overlay before the durable
        /// records are removed.
        /// </summary>
        private void RemoveLiveSourceScopesExcept(FileSearchSource source, HashSet<string> retainedScopes)
        {
            foreach (var id in liveUpserts
                .Where(pair => pair.Value.Source == source
                    && !retainedScopes.Contains(pair.Value.VolumeOrAccountId ?? string.Empty))
                .Select(pair => pair.Key)
                .ToList())
            {
                liveUpserts.Remove(id);
            }

            foreach (var id in liveDeletes.Where(id => records.TryGetValue(id, out var record)
                    && record.Source == source
                    && !retainedScopes.Contains(record.VolumeOrAccountId ?? string.Empty))
                .ToList())
            {
                liveDeletes.Remove(id);
            }
        }
    }
}
