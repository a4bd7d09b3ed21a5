using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Thyme.FileSearch.Contracts;

namespace ThymeApp
{
    public struct FileSearchJournalCheckpoint
    {
        private const string MetaKeyPrefix = "file_search_journal_checkpoint:";

        public long JournalId;
        public long NextUsn;

        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "{0}|{1}", JournalId, NextUsn);

        public static bool TryParse(string? text, out FileSearchJournalCheckpoint checkpoint)
        {
            checkpoint = default;
            // Null or empty text gives one part and fails the length check.
            string[] parts = (text ?? string.Empty).Split('|');
            return parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out checkpoint.JournalId)
                && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out checkpoint.NextUsn)
                && checkpoint.NextUsn >= 0;
        }

        /// <summary>
        /// Keyed per volume root, so each drive keeps its own position.
        /// </summary>
        internal static bool TryLoad(FileSearchIndexStore store, string volumeRoot, out FileSearchJournalCheckpoint checkpoint)
            => TryParse(store.GetMetadata(MetaKeyPrefix + volumeRoot), out checkpoint);

        internal void Save(FileSearchIndexStore store, string volumeRoot)
            => store.SetMetadata(MetaKeyPrefix + volumeRoot, ToString());

        /// <summary>
        /// Dropping writes an empty string, which TryParse rejects, so the next TryLoad fails.
        /// </summary>
        internal static void Drop(FileSearchIndexStore store, string volumeRoot)
            => store.SetMetadata(MetaKeyPrefix + volumeRoot, string.Empty);

        // Bring a volume up to date by replaying its change journal from the saved position.
        // Returns false when the volume cannot be followed incrementally (no saved position,
        // nothing indexed yet, or the journal could not be read); the caller then walks the
        // whole volume instead.
        internal static bool TryCatchUp(FileSearchIndexStore store, IPrivilegedFileSearchClient client,
            DriveInfo drive, bool volumeIndexed, IEnumerable<string> ignoredPaths,
            Action<JournalDeltaDto> apply, Action flush, out int changes, out string reason)
        {
            changes = 0;
            if (!TryLoad(store, drive.Name, out FileSearchJournalCheckpoint checkpoint))
            {
                reason = "no saved journal position";
                return false;
            }

            if (!volumeIndexed)
            {
                // A cancelled first build can leave a position pointing at nothing indexed.
                Drop(store, drive.Name);
                reason = "the volume has no indexed records";
                return false;
            }

            int applied = 0;
            // Removable drives are flagged to the client; changes already fed through apply are
            // counted even when the read later fails.
            bool fed = client.TryReadJournalChanges(drive, drive.DriveType == DriveType.Removable,
                checkpoint, delta =>
                {
                    applied++;
                    apply(delta);
                }, default, ignoredPaths, out FileSearchJournalCheckpoint next, out reason);
            // Reported even on failure, so the caller knows how many deltas were applied before
            // the fall-back.
            changes = applied;
            if (!fed)
            {
                // A "journal_" reason means the saved position can no longer be used, so it is
                // dropped; other failures keep it for a later attempt.
                if (reason != null && reason.StartsWith("journal_", StringComparison.Ordinal))
                    Drop(store, drive.Name);
                return false;
            }
            // Records first, checkpoint second: a crash in between replays changes onto
            // records that already hold them.
            flush();
            // Only the position the client returned is saved, after a successful read.
            next.Save(store, drive.Name);
            return true;
        }
    }
}
