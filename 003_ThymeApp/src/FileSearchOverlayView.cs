using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ThymeApp
{
    /// <summary>
    /// Overlay view captured at query start: records replaced or deleted since the
    /// snapshot was built, tagged with a version.
    /// </summary>
    public sealed class FileSearchOverlayView
    {
        public long Version { get; private set; }
        public Dictionary<string, FileSearchRecord> Upserts { get; private set; }
        public HashSet<string> Deletes { get; private set; }

        /// <summary>
        /// Shared empty view with version 0; callers must not add to its collections.
        /// </summary>
        public static readonly FileSearchOverlayView Empty =
            new FileSearchOverlayView(0, new Dictionary<string, FileSearchRecord>(StringComparer.OrdinalIgnoreCase),
                                         new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        public FileSearchOverlayView(long version, Dictionary<string, FileSearchRecord> upserts, HashSet<string> deletes)
        {
            Version = version;
            Upserts = upserts;
            Deletes = deletes;
        }

        /// <summary>
        /// With nothing replaced or deleted, Resolve returns its input unchanged.
        /// </summary>
        public bool IsEmpty { get { return Upserts.Count == 0 && Deletes.Count == 0; } }

        /// <summary>Returns the record after overlay replacement/deletion, or null when the record
        /// was deleted by the overlay.</summary>
        public FileSearchRecord Resolve(FileSearchRecord record)
        {
            // Records with no Id cannot be matched to the overlay and pass through unchanged.
            if (record == null || string.IsNullOrEmpty(record.Id) || IsEmpty)
            {
                return record;
            }
            // A delete takes precedence over an upsert with the same Id. Id lookups ignore case
            // only when the caller's collections use that comparer.
            if (Deletes.Contains(record.Id))
            {
                return null;
            }
            FileSearchRecord replacement;
            return Upserts.TryGetValue(record.Id, out replacement) ? replacement : record;
        }
    }
}
