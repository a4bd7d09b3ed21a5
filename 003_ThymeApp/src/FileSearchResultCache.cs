using System;
using System.Collections.Generic;

namespace ThymeApp;

/// <summary>
/// Small least-recently-used cache for search results. Sessions re-issue near-identical
/// queries and re-run the same scan; a hit here skips that scan entirely.
///
/// <para>Entries are keyed by the catalog's snapshot version and the overlay version, so a hit
/// is automatically invalidated the moment the catalog is rebuilt or a disk event lands — no
/// explicit "clear" calls are needed at those points, the versions simply never match again.</para>
///
/// <para>Thread-safe.</para>
/// </summary>
public sealed class FileSearchResultCache
{
    /// <summary>Number of result sets retained.</summary>
    public const int Capacity = 16;

    /// <summary>
    /// Separates signature fields; a control character keeps one field's text from running into the
    /// next, so "12" and "1","2" sign differently.
    /// </summary>
    private const char Sep = '\u0001';

    /// <summary>
    /// One cached result set together with the two versions and the signature that must all match
    /// for a hit.
    /// </summary>
    private sealed class Entry
    {
        public long SnapshotVersion;
        public long OverlayVersion;
        public string Signature;
        public IList<FileSearchResult> Results;
    }

    private readonly object sync = new object();
    /// <summary>
    /// Ordered most-recently-used first; eviction takes from the tail.
    /// </summary>
    private readonly LinkedList<Entry> entries = new LinkedList<Entry>();

    /// <summary>
    /// A signature built from the query fields that determine the result list: the candidate
    /// signature of the parsed query, the folders-only flag, the whole-word mode, the result
    /// cap, the sort mode and the sort direction.
    /// </summary>
    public static string ComputeSignature(ParsedFileSearchQuery parsed, FileSearchQuery query)
    {
        var sb = new System.Text.StringBuilder(128);
        // A null query still yields a full signature, with every query field written as zero.
        sb.Append(FileSearchCandidateCache.ComputeSignature(parsed));
        sb.Append(Sep);
        sb.Append(query != null && query.FoldersOnly ? '1' : '0');
        sb.Append(Sep);
        sb.Append(query != null && query.SearchWholeWords ? '1' : '0');
        sb.Append(Sep);
        sb.Append(query != null ? query.MaxResults : 0);
        sb.Append(Sep);
        sb.Append(query != null ? (int)query.SortMode : 0);
        sb.Append(Sep);
        sb.Append(query != null && query.SortAscending ? '1' : '0');
        return sb.ToString();
    }

    /// <summary>
    /// Look up a cached result set for the given versions and signature. Returns false when
    /// nothing matches (or when the catalog/overlay has moved on since the entry was stored).
    /// A hit is bumped to most-recently-used.
    /// </summary>
    public bool TryGet(long snapshotVersion, long overlayVersion, string signature, out IList<FileSearchResult> results)
    {
        lock (sync)
        {
            // Linear scan is fine at sixteen entries; all three key parts must match, with the
            // signature compared ordinally.
            for (LinkedListNode<Entry> node = entries.First; node != null; node = node.Next)
            {
                Entry e = node.Value;
                if (e.SnapshotVersion == snapshotVersion
                    && e.OverlayVersion == overlayVersion
                    && string.Equals(e.Signature, signature, StringComparison.Ordinal))
                {
                    // Moving the hit to the front keeps it away from the eviction end.
                    Touch(node);
                    results = e.Results;
                    return true;
                }
            }
        }
        results = null;
        return false;
    }

    /// <summary>Store a result set under its versions and signature. Replaces an existing entry
    /// with the same key; evicts least-recently-used entries beyond <see cref="Capacity"/>.</summary>
    public void Store(long snapshotVersion, long overlayVersion, string signature, IList<FileSearchResult> results)
    {
        // Null results or an empty signature are never cached, so TryGet cannot hit on an empty
        // signature.
        if (results == null || string.IsNullOrEmpty(signature))
        {
            return;
        }

        lock (sync)
        {
            for (LinkedListNode<Entry> node = entries.First; node != null; node = node.Next)
            {
                Entry e = node.Value;
                if (e.SnapshotVersion == snapshotVersion
                    && e.OverlayVersion == overlayVersion
                    && string.Equals(e.Signature, signature, StringComparison.Ordinal))
                {
                    // Same key: replace the results in place rather than adding a duplicate entry.
                    e.Results = results;
                    Touch(node);
                    return;
                }
            }

            entries.AddFirst(new Entry
            {
                SnapshotVersion = snapshotVersion,
                OverlayVersion = overlayVersion,
                Signature = signature,
                Results = results
            });

            // Only one entry is added per call, so this removes at most one; the loop keeps the
            // bound even so.
            while (entries.Count > Capacity)
            {
                entries.RemoveLast();
            }
        }
    }

    private void Touch(LinkedListNode<Entry> node)
    {
        // Already at the front; removing and re-adding would only churn the list.
        if (node == entries.First)
        {
            return;
        }
        entries.Remove(node);
        entries.AddFirst(node);
    }
}
