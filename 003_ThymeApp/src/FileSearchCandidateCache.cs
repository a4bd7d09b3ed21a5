using System;
using System.Collections.Generic;
using System.Text;

namespace ThymeApp
{
    /// <summary>
    /// Bounded candidate-id cache for the file-search pipeline.
    ///
    /// A cached id list is reused on an exact hit only when BOTH versions AND the semantic
    /// signature match — it is pre-filter reuse, never result reuse: the parsed terms are
    /// rematched against the current snapshot/overlay for every query.
    ///
    /// A different query reuses a cached candidate list only when it is a proven strict
    /// refinement of the cached query. Otherwise the pipeline rescans from index 0.
    ///
    /// Thread safety: one internal lock guards all entries.
    /// </summary>
    public sealed class FileSearchCandidateCache
    {
        /// <summary>Maximum number of cached entries.</summary>
        public const int Capacity = 16;

        /// <summary>Cap per cached entry (~800 KB of ids); larger lists are not retained.</summary>
        public const int MaxCachedIds = 200_000;

        /// <summary>
        /// A control character is used as the separator so it cannot clash with ordinary query text
        /// inside a field.
        /// </summary>
        private const char Sep = '\u0001';

        private sealed class Entry
        {
            public long SnapshotVersion;
            public long OverlayVersion;
            public string Signature;
            public ParsedFileSearchQuery Parsed;
            public int[] SortedIds;
            /// <summary>
            /// Only complete entries can serve as a refinement base; a partial list could be
            /// missing matches of the narrower query.
            /// </summary>
            public bool Complete;       // completed FULL collection
        }

        private readonly object sync = new object();
        /// <summary>
        /// The head is the most recently used entry and the tail is evicted first.
        /// </summary>
        private readonly LinkedList<Entry> entries = new LinkedList<Entry>(); // MRU at head

        public bool TryGetExact(long snapshotVersion, long overlayVersion, string signature, out int[] sortedIds)
        {
            lock (sync)
            {
                for (LinkedListNode<Entry> node = entries.First; node != null; node = node.Next)
                {
                    Entry entry = node.Value;
                    if (entry.SnapshotVersion == snapshotVersion &&
                        entry.OverlayVersion == overlayVersion &&
                        string.Equals(entry.Signature, signature, StringComparison.Ordinal))
                    {
                        Touch(node);
                        // The cached array is returned without a copy, so callers must not modify
                        // it.
                        sortedIds = entry.SortedIds;
                        return true;
                    }
                }
            }
            sortedIds = null;
            return false;
        }

        /// <summary>Returns a cached candidate list from which the given query can safely
        /// narrow: same snapshot+overlay, complete, and provably a refinement.</summary>
        public bool TryGetRefinementBase(long snapshotVersion, long overlayVersion, ParsedFileSearchQuery parsed, out int[] sortedIds)
        {
            lock (sync)
            {
                for (LinkedListNode<Entry> node = entries.First; node != null; node = node.Next)
                {
                    Entry entry = node.Value;
                    if (entry.SnapshotVersion != snapshotVersion ||
                        entry.OverlayVersion != overlayVersion ||
                        !entry.Complete)
                    {
                        continue;
                    }
                    if (IsRefinementOf(parsed, entry.Parsed))
                    {
                        Touch(node);
                        sortedIds = entry.SortedIds;
                        return true;
                    }
                }
            }
            sortedIds = null;
            return false;
        }

        public void Store(long snapshotVersion, long overlayVersion, string signature,
                          ParsedFileSearchQuery parsed, int[] sortedIds, bool complete)
        {
            // A null list, or one over MaxCachedIds, is dropped without touching any existing
            // entry.
            if (sortedIds == null || sortedIds.Length > MaxCachedIds)
            {
                return; // too large to retain — recompute path
            }
            lock (sync)
            {
                for (LinkedListNode<Entry> node = entries.First; node != null; node = node.Next)
                {
                    Entry entry = node.Value;
                    if (entry.SnapshotVersion == snapshotVersion &&
                        entry.OverlayVersion == overlayVersion &&
                        string.Equals(entry.Signature, signature, StringComparison.Ordinal))
                    {
                        // A matching key replaces the entry's contents in place, so duplicate keys
                        // never co-exist.
                        entry.Parsed = parsed;
                        entry.SortedIds = sortedIds;
                        entry.Complete = complete;
                        Touch(node);
                        return;
                    }
                }
                entries.AddFirst(new Entry
                {
                    SnapshotVersion = snapshotVersion,
                    OverlayVersion = overlayVersion,
                    Signature = signature,
                    Parsed = parsed,
                    SortedIds = sortedIds,
                    Complete = complete
                });
                // Eviction happens after inserting, so the count never goes above 16.
                while (entries.Count > Capacity)
                {
                    entries.RemoveLast(); // LRU eviction
                }
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                entries.Clear();
            }
        }

        private void Touch(LinkedListNode<Entry> node)
        {
            // The node may have been removed by Clear or eviction; moving a stale node to the
            // front would throw.
            if (!ReferenceEquals(node.List, entries))
            {
                return;
            }
            if (!ReferenceEquals(node, entries.First))
            {
                entries.Remove(node);
                entries.AddFirst(node);
            }
        }

        /// <summary>
        /// Canonical signature with per-field markers built ONLY from the parsed model
        /// (never raw query text, never hashes).
        /// </summary>
        public static string ComputeSignature(ParsedFileSearchQuery parsed)
        {
            StringBuilder sb = new StringBuilder(96);
            sb.Append((int)parsed.Intent).Append(Sep);
            // The three flags are written side by side, e.g. "101", so no separator is needed
            // between them.
            sb.Append(parsed.FolderOnly ? '1' : '0');
            sb.Append(parsed.FileOnly ? '1' : '0');
            sb.Append(parsed.WholeWords ? '1' : '0').Append(Sep);
            sb.Append(parsed.ExtensionFilter ?? string.Empty).Append(Sep);
            sb.Append(parsed.PathFilter ?? string.Empty).Append(Sep);
            sb.Append(parsed.NameFilter ?? string.Empty).Append(Sep);
            sb.Append(parsed.SourceFilter.HasValue ? ((int)parsed.SourceFilter.Value).ToString() : string.Empty).Append(Sep);
            IList<FileSearchTerm> terms = parsed.Terms;
            for (int i = 0; i < terms.Count; i++)
            {
                FileSearchTerm t = terms[i];
                sb.Append((int)t.Operator).Append('/');
                sb.Append((int)t.Kind).Append('/');
                sb.Append(t.Field ?? string.Empty).Append('/');
                // Both the normalized and raw values go into the signature, so queries that differ
                // only in raw form do not share an entry.
                sb.Append(t.NormalizedValue ?? string.Empty).Append('/');
                sb.Append(t.RawValue ?? string.Empty).Append(Sep);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strict refinement proof: either the last term is extended (same operator and field,
        /// longer value with the old value as prefix) or one trailing non-OR term is added,
        /// with everything else identical. Anything else falls back to the full scan.
        /// </summary>
        public static bool IsRefinementOf(ParsedFileSearchQuery next, ParsedFileSearchQuery previous)
        {
            if (next == null || previous == null)
            {
                return false;
            }
            if (next.Intent != previous.Intent || !IntentSupportsNarrowing(next.Intent))
            {
                // Only General, PathFragment and FolderOnly intents can narrow.
                return false; // intent-dependent candidate universes must match exactly
            }
            if (next.FolderOnly != previous.FolderOnly ||
                next.FileOnly != previous.FileOnly ||
                next.WholeWords != previous.WholeWords ||
                !string.Equals(next.ExtensionFilter, previous.ExtensionFilter, StringComparison.Ordinal) ||
                !string.Equals(next.PathFilter, previous.PathFilter, StringComparison.Ordinal) ||
                !string.Equals(next.NameFilter, previous.NameFilter, StringComparison.Ordinal) ||
                next.SourceFilter != previous.SourceFilter)
            {
                return false;
            }
            IList<FileSearchTerm> nextTerms = next.Terms;
            IList<FileSearchTerm> prevTerms = previous.Terms;
            // An empty previous query has no term to extend or append to, so it never serves as a
            // base.
            if (prevTerms.Count == 0)
            {
                return false;
            }
            if (nextTerms.Count == prevTerms.Count)
            {
                // With whole-word matching, a longer word is not a subset of a shorter one ("log"
                // does not cover "logs"), so extending a term cannot narrow.
                if (next.WholeWords)
                {
                    return false;
                }
                for (int i = 0; i < prevTerms.Count - 1; i++)
                {
                    if (!TermEquals(nextTerms[i], prevTerms[i]))
                    {
                        return false;
                    }
                }
                return TermExtends(nextTerms[nextTerms.Count - 1], prevTerms[prevTerms.Count - 1]);
            }
            if (nextTerms.Count == prevTerms.Count + 1)
            {
                for (int i = 0; i < prevTerms.Count; i++)
                {
                    if (!TermEquals(nextTerms[i], prevTerms[i]))
                    {
                        return false;
                    }
                }
                // An added AND or NOT term only removes matches from the old list, but an added OR
                // term could bring in records outside it.
                return nextTerms[nextTerms.Count - 1].Operator != FileSearchBooleanOperator.Or;
            }
            return false;
        }

        private static bool IntentSupportsNarrowing(FileSearchIntent intent)
        {
            return intent == FileSearchIntent.General || intent == FileSearchIntent.PathFragment ||
                   intent == FileSearchIntent.FolderOnly;
        }

        private static bool TermEquals(FileSearchTerm a, FileSearchTerm b)
        {
            return a.Operator == b.Operator && a.Kind == b.Kind &&
                   string.Equals(a.Field, b.Field, StringComparison.Ordinal) &&
                   string.Equals(a.NormalizedValue, b.NormalizedValue, StringComparison.Ordinal) &&
                   string.Equals(a.RawValue, b.RawValue, StringComparison.Ordinal);
        }

        private static bool TermExtends(FileSearchTerm nextTerm, FileSearchTerm prevTerm)
        {
            if (nextTerm.Operator != prevTerm.Operator || nextTerm.Operator == FileSearchBooleanOperator.Not)
            {
                return false; // never redefine a trailing NOT by extension
            }
            if (!string.Equals(nextTerm.Field, prevTerm.Field, StringComparison.Ordinal))
            {
                return false;
            }
            if (!IsContainsKind(nextTerm) || !IsContainsKind(prevTerm))
            {
                // Name and path field terms, plus Text and Phrase terms, are contains-matches;
                // other fields may not keep the prefix superset property.
                return false; // only contains-style terms have the superset property
            }
            string prev = prevTerm.NormalizedValue ?? string.Empty;
            string next = nextTerm.NormalizedValue ?? string.Empty;
            // "rep" to "repo" narrows the match, because anything containing "repo" also contains
            // "rep". An empty previous value never counts as a base.
            return prev.Length > 0 && next.Length > prev.Length && next.StartsWith(prev, StringComparison.Ordinal);
        }

        private static bool IsContainsKind(FileSearchTerm term)
        {
            if (term.Kind == FileSearchTermKind.Text || term.Kind == FileSearchTermKind.Phrase)
            {
                return true;
            }
            return term.Kind == FileSearchTermKind.Field &&
                   (string.Equals(term.Field, "name", StringComparison.Ordinal) ||
                    string.Equals(term.Field, "path", StringComparison.Ordinal));
        }
    }
}
