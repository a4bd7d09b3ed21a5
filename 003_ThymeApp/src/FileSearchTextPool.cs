using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ThymeApp;

/// <summary>
/// Stores values in NUL-separated UTF-16 chunks and exposes ordinal operations without
/// materializing one CLR string per retained record.
///
/// Values are stored in ordinal-sorted order; each record's id is its index in that order,
/// so exact and prefix lookups use binary search.
/// </summary>
public sealed class FileSearchTextPool
{
    /// <summary>UTF-16 chunk target: 1,048,576 characters = 2 MiB of character data.</summary>
    public const int DefaultChunkChars = 1 << 20;

    /// <summary>Shared pool holding no values.</summary>
    public static readonly FileSearchTextPool Empty = CreateEmpty();
    /// <summary>
    /// Pools under 4,096 records are scanned on the calling thread.
    /// </summary>
    private const int ParallelScanThreshold = 1 << 12;

    /// <summary>
    /// Each chunk holds values back to back, each followed by one NUL.
    /// </summary>
    private readonly string[] chunkBuffers;
    /// <summary>
    /// First global id of each chunk, plus a final entry equal to Count, so a binary search for any
    /// valid id lands on its chunk.
    /// </summary>
    private readonly int[] chunkFirstIds;
    /// <summary>
    /// Per chunk, the start offset of each value plus one trailing entry at the chunk length; value
    /// length is next start minus start minus one for the NUL.
    /// </summary>
    private readonly int[][] chunkStarts;

    /// <summary>Number of retained values.</summary>
    public int Count { get; private set; }

    /// <summary>Exact number of NUL-separated UTF-16 chunks used to store the values.</summary>
    public int ChunkCount { get { return chunkBuffers.Length; } }

    private FileSearchTextPool(string[] buffers, int[] firstIds, int[][] starts, int count)
    {
        chunkBuffers = buffers;
        chunkFirstIds = firstIds;
        chunkStarts = starts;
        Count = count;
    }

    private static FileSearchTextPool CreateEmpty()
    {
        // The lone 0 in firstIds is the Count sentinel; there are no chunks to locate into.
        return new FileSearchTextPool(new string[0], new int[] { 0 }, new int[0][], 0);
    }

    /// <summary>
    /// Ordinal id of the record whose stored value equals <paramref name="value"/>
    /// exactly, or false when no record has that value. Binary search over the whole pool;
    /// valid because the pool is ordinal-sorted.
    /// </summary>
    public bool TryGetId(string value, out int id)
    {
        id = -1;
        if (value == null || Count == 0)
            return false;
        // Classic binary search over ids; correct only because ids follow ordinal order of values.
        int lo = 0, hi = Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            int rel = CompareValueTo(mid, value);
            if (rel == 0)
            {
                id = mid;
                return true;
            }
            if (rel < 0)
                lo = mid + 1;
            else
                hi = mid - 1;
        }
        return false;
    }

    /// <summary>
    /// Half-open id range [<paramref name="first"/>, <paramref name="lastExclusive"/>)
    /// of the records whose value starts with <paramref name="prefix"/> (ordinal),
    /// found by two binary searches.
    /// </summary>
    public bool TryGetPrefixRange(string prefix, out int first, out int lastExclusive)
    {
        first = 0;
        lastExclusive = 0;
        if (string.IsNullOrEmpty(prefix) || Count == 0)
            return false;
        // Lower bound: first id whose value compares >= the prefix.
        int lo = 0, hi = Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // Values that start with the prefix compare equal, so this finds the first of them or
            // the insertion point.
            if (CompareValueToPrefix(mid, prefix) < 0)
                lo = mid + 1;
            else
                hi = mid;
        }
        first = lo;
        // Upper bound: first id whose value does not start with the prefix — the
        // relative order is monotone by construction, so a second bound search is sound.
        hi = Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // Continues from the lower bound, since the upper bound can never precede it; equal
            // values are skipped past.
            if (CompareValueToPrefix(mid, prefix) <= 0)
                lo = mid + 1;
            else
                hi = mid;
        }
        lastExclusive = lo;
        // False when no value starts with the prefix, with first equal to lastExclusive.
        return lastExclusive > first;
    }

    /// <summary>
    /// Length, in UTF-16 chars, of the value stored at ordinal <paramref name="id"/>.
    /// </summary>
    public int GetLength(int id)
    {
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        return length;
    }

    /// <summary>
    /// Value stored at ordinal <paramref name="id"/>, materialized as a string.
    /// </summary>
    public string GetValue(int id)
    {
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        return buffer.Substring(start, length);
    }

    /// <summary>
    /// UTF-16 character at <paramref name="offset"/> of the value at ordinal
    /// <paramref name="id"/>.
    /// </summary>
    public char GetChar(int id, int offset)
    {
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        return buffer[start + offset];
    }

    /// <summary>
    /// Ordinal, case-sensitive equality between the value at <paramref name="id"/> and the
    /// argument.
    /// </summary>
    public bool ValueEquals(int id, string value)
    {
        if (value == null)
            return false;
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        return value.Length == length
            && string.CompareOrdinal(buffer, start, value, 0, length) == 0;
    }

    /// <summary>
    /// Ordinal anchored-prefix test against the value at <paramref name="id"/>.
    /// </summary>
    public bool ValueStartsWith(int id, string prefix)
    {
        if (prefix == null)
            return false;
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        return prefix.Length <= length
            && string.CompareOrdinal(buffer, start, prefix, 0, prefix.Length) == 0;
    }

    /// <summary>
    /// Ordinal anchored-suffix test against the value at <paramref name="id"/>.
    /// </summary>
    public bool ValueEndsWith(int id, string suffix)
    {
        if (suffix == null)
            return false;
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        return suffix.Length <= length
            && string.CompareOrdinal(
                buffer, start + length - suffix.Length, suffix, 0, suffix.Length) == 0;
    }

    /// <summary>
    /// Ordinal, case-sensitive unanchored containment against the value at
    /// <paramref name="id"/>. An empty needle matches every value.
    /// </summary>
    public bool ValueContains(int id, string needle)
    {
        return IndexInValue(id, needle) >= 0;
    }

    /// <summary>
    /// Ordinal char index of <paramref name="needle"/> inside the value at
    /// <paramref name="id"/>, or -1 if absent. An empty needle matches at 0; a needle longer
    /// than the value returns -1 with no scan.
    /// </summary>
    public int IndexInValue(int id, string needle)
    {
        if (needle == null)
            return -1;
        if (needle.Length == 0)
            return 0;
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        if (needle.Length > length)
            return -1;
        // Ordinal IndexOf limited to the value's slice of the chunk.
        int rel = buffer.IndexOf(needle, start, length, StringComparison.Ordinal);
        return rel >= 0 ? rel - start : -1;
    }

    /// <summary>
    /// Ordinal comparator between the value at <paramref name="id"/> and an ordinary
    /// string value.
    /// </summary>
    public int CompareValueTo(int id, string value)
    {
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        int common = Math.Min(length, value.Length);
        int rel = common == 0 ? 0
            : string.CompareOrdinal(buffer, start, value, 0, common);
        // With a shared common part, the shorter value sorts first, e.g. "ab" before "abc".
        return rel != 0 ? rel : length - value.Length;
    }

    /// <summary>
    /// Ordinal comparator between the value at <paramref name="id"/> and a pure
    /// prefix query: values that start with the prefix compare equal, shorter values that are
    /// a prefix of it compare smaller.
    /// </summary>
    private int CompareValueToPrefix(int id, string prefix)
    {
        string buffer;
        int start, length;
        Locate(id, out buffer, out start, out length);
        int common = Math.Min(length, prefix.Length);
        int rel = common == 0 ? 0
            : string.CompareOrdinal(buffer, start, prefix, 0, common);
        if (rel != 0)
            return rel;
        // A value shorter than the prefix that matches all its own chars, e.g. "ab" against "abc",
        // sorts before the range.
        return length < prefix.Length ? -1 : 0;
    }

    /// <summary>
    /// Scan one chunk for <paramref name="needle"/> and append every matching
    /// record ordinal (global id = ChunkFirstId + local slot) to
    /// <paramref name="matchedIds"/>. A whole-chunk ordinal IndexOf replaces the
    /// per-value string comparison; after a hit the scan resumes at the next value, so each
    /// record is reported once.
    /// </summary>
    public void ScanChunk(int chunkIndex, string needle, List<int> matchedIds)
    {
        string buffer = chunkBuffers[chunkIndex];
        int[] starts = chunkStarts[chunkIndex];
        int firstId = chunkFirstIds[chunkIndex];
        if (buffer.Length == 0 || string.IsNullOrEmpty(needle))
            return;
        // One IndexOf over the whole chunk; the needle holds no NUL when it comes from
        // CollectIdsContaining, so a hit cannot span two values.
        int at = buffer.IndexOf(needle, StringComparison.Ordinal);
        while (at >= 0)
        {
            // A hit inside a value gives no exact start; the complement minus one is the value
            // that begins before it, e.g. starts {0,4,9} and hit at 6 give slot 1.
            int slot = Array.BinarySearch(starts, at);
            if (slot < 0)
                slot = ~slot - 1;
            matchedIds.Add(firstId + slot);
            // Jumping to the next value's start reports each record once even if the needle recurs
            // in it.
            int valueEnd = starts[slot + 1];
            // The final starts entry equals the buffer length, so this stops after the last value.
            if (valueEnd >= buffer.Length)
                break;
            at = buffer.IndexOf(needle, valueEnd, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Unindexed substring scan; ids come back in ascending order because chunks hold ascending id
    /// ranges and are merged in order.
    /// </summary>
    public List<int> CollectIdsContaining(
        string needle,
        Func<bool> isSuperseded = null)
    {
        List<int> results = new List<int>();
        // A needle containing NUL could match across the separator, so it yields no results.
        if (string.IsNullOrEmpty(needle) || needle.IndexOf('\0') >= 0 || Count == 0)
        {
            return results;
        }

        int chunks = chunkBuffers.Length;
        if (chunks <= 1 || Count < ParallelScanThreshold)
        {
            // Small pools are not worth task overhead.
            for (int chunkIndex = 0; chunkIndex < chunks; chunkIndex++)
            {
                if (isSuperseded != null && isSuperseded())
                {
                    break;
                }
                ScanChunk(chunkIndex, needle, results);
            }
            return results;
        }

        // One read-only scan per chunk. Merge in chunk order so the result stays deterministic.
        List<int>[] perChunk = new List<int>[chunks];
        // Chunks touch disjoint perChunk slots, so no lock is needed; a superseded chunk leaves
        // its slot null and is skipped in the merge.
        Parallel.For(0, chunks, chunkIndex =>
        {
            if (isSuperseded != null && isSuperseded())
            {
                return;
            }
            List<int> localMatches = new List<int>();
            ScanChunk(chunkIndex, needle, localMatches);
            perChunk[chunkIndex] = localMatches;
        });
        for (int chunkIndex = 0; chunkIndex < chunks; chunkIndex++)
        {
            if (perChunk[chunkIndex] != null)
            {
                results.AddRange(perChunk[chunkIndex]);
            }
        }
        return results;
    }

    /// <summary>
    /// Returns false when any value hit a regex timeout or the scan was superseded; matches found
    /// up to then are still appended.
    /// </summary>
    public bool CollectIdsMatchingRegex(
        Regex regex,
        List<int> results,
        Func<bool> isSuperseded = null)
    {
        if (regex == null || Count == 0)
        {
            return true;
        }

        int chunks = chunkBuffers.Length;
        if (chunks <= 1 || Count < ParallelScanThreshold)
        {
            bool complete = true;
            for (int chunkIndex = 0; chunkIndex < chunks; chunkIndex++)
            {
                if (isSuperseded != null && isSuperseded())
                {
                    return false;
                }
                complete &= ScanChunkRegex(chunkIndex, regex, results);
            }
            return complete;
        }

        List<int>[] perChunk = new List<int>[chunks];
        bool[] okPerChunk = new bool[chunks];
        Parallel.For(0, chunks, chunkIndex =>
        {
            // Set before the supersede check so a chunk that runs to completion reports success.
            okPerChunk[chunkIndex] = true;
            if (isSuperseded != null && isSuperseded())
            {
                okPerChunk[chunkIndex] = false;
                return;
            }
            List<int> localMatches = new List<int>();
            okPerChunk[chunkIndex] = ScanChunkRegex(chunkIndex, regex, localMatches);
            perChunk[chunkIndex] = localMatches;
        });

        bool completeParallel = true;
        for (int chunkIndex = 0; chunkIndex < chunks; chunkIndex++)
        {
            completeParallel &= okPerChunk[chunkIndex];
            if (perChunk[chunkIndex] != null)
            {
                results.AddRange(perChunk[chunkIndex]);
            }
        }
        return completeParallel;
    }

    private bool ScanChunkRegex(
        int chunkIndex,
        Regex regex,
        List<int> matchedIds)
    {
        string buffer = chunkBuffers[chunkIndex];
        int[] starts = chunkStarts[chunkIndex];
        int firstId = chunkFirstIds[chunkIndex];
        bool complete = true;
        for (int slot = 0; slot < starts.Length - 1; slot++)
        {
            int start = starts[slot];
            // Minus one drops the NUL separator.
            int length = starts[slot + 1] - start - 1;
            if (length < 0)
            {
                continue;
            }
            // The regex is matched against each value on its own; a timeout marks the scan
            // as incomplete.
            string value = buffer.Substring(start, length);
            try
            {
                if (regex.IsMatch(value))
                {
                    matchedIds.Add(firstId + slot);
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // The timed-out value is left out, yet the scan goes on to the rest of the chunk.
                complete = false;
            }
        }
        return complete;
    }

    private void Locate(int id, out string buffer, out int start, out int length)
    {
        // An exact hit is a chunk's first id; otherwise the complement minus one is the chunk
        // whose range covers the id.
        int chunkIndex = Array.BinarySearch(chunkFirstIds, id);
        if (chunkIndex < 0)
            chunkIndex = ~chunkIndex - 1;
        else if (chunkIndex == chunkBuffers.Length)
            chunkIndex--;
        int slot = id - chunkFirstIds[chunkIndex];
        int[] starts = chunkStarts[chunkIndex];
        buffer = chunkBuffers[chunkIndex];
        start = starts[slot];
        length = starts[slot + 1] - start - 1;
    }

    /// <summary>
    /// Builder that interns identical values in first-seen order, writes them in ordinal order into
    /// <see cref="DefaultChunkChars"/>-sized chunks, and exposes the mapping from
    /// load order to pool ids. Single-threaded; created per load and discarded.
    /// </summary>
    public sealed class Builder
    {
        /// <summary>
        /// Ordinal dictionary dedups values, so only exact case-sensitive duplicates share an id.
        /// </summary>
        private readonly Dictionary<string, int> provisionalIds =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<string> values = new List<string>();

        /// <summary>Distinct values added so far, in load order.</summary>
        public int Count { get { return values.Count; } }

        /// <summary>Append one record; returns its load-order id.</summary>
        public int Add(string value)
        {
            if (value == null)
                value = string.Empty;
            int loadId;
            if (provisionalIds.TryGetValue(value, out loadId))
                return loadId;
            loadId = values.Count;
            provisionalIds.Add(value, loadId);
            values.Add(value);
            return loadId;
        }

        /// <summary>
        /// Finalize the chunked pool and return, per load-order id, its ordinal storage id.
        /// Writes chunks without concatenating the whole pool.
        /// </summary>
        /// <remarks>
        /// <paramref name="maxDegreeOfParallelism"/> caps the parallel sort's degree of
        /// parallelism (-1, the default, uses all cores); 1 forces the sequential sort branch.
        /// </remarks>
        public FileSearchTextPool Build(
            out int[] provisionalToFinal,
            int targetChunkChars = FileSearchTextPool.DefaultChunkChars,
            int maxDegreeOfParallelism = -1)
        {
            int total = values.Count;
            provisionalToFinal = new int[total];
            if (total == 0)
                return FileSearchTextPool.Empty;

            // order[finalId] = load-order id.
            int[] order;
            // Tiny pools create more PLINQ overhead than they save, and a caller may explicitly
            // request one worker.
            if (total >= 1 << 16 && maxDegreeOfParallelism != 1)
            {
                ParallelQuery<int> query = Enumerable.Range(0, total).AsParallel();
                if (maxDegreeOfParallelism > 0)
                {
                    query = query.WithDegreeOfParallelism(maxDegreeOfParallelism);
                }
                order = query
                    .OrderBy(i => values[i], StringComparer.Ordinal)
                    .ToArray();
            }
            else if (total >= 1 << 16)
            {
                // Large pool held to one worker: sort ids with a comparison delegate rather than
                // copying values.
                order = new int[total];
                for (int i = 0; i < total; i++)
                    order[i] = i;
                Array.Sort(order, (a, b) => string.CompareOrdinal(values[a], values[b]));
            }
            else
            {
                order = new int[total];
                for (int i = 0; i < total; i++)
                    order[i] = i;
                // Sorts a copy of the values as keys and carries the ids along; the list itself
                // stays in load order.
                Array.Sort(values.ToArray(), order, StringComparer.Ordinal);
            }

            // Inverts order so callers map each load-order id to its sorted id.
            for (int i = 0; i < total; i++)
                provisionalToFinal[order[i]] = i;

            List<string> buffers = new List<string>();
            List<int> firstIds = new List<int>();
            List<int[]> startsPerChunk = new List<int[]>();
            StringBuilder chunk = new StringBuilder(Math.Min(targetChunkChars, 1 << 16));
            List<int> starts = new List<int>();
            int chunkFirstId = 0;
            for (int finalId = 0; finalId < total; finalId++)
            {
                string value = values[order[finalId]];
                // Starts a new chunk when the next value and its NUL would pass the target; a lone
                // value bigger than the target still gets a chunk of its own.
                if (starts.Count > 0 && (chunk.Length + value.Length + 1) > targetChunkChars)
                {
                    FlushChunk(buffers, firstIds, startsPerChunk, chunk, starts, chunkFirstId);
                    chunkFirstId = finalId;
                }
                starts.Add(chunk.Length);
                chunk.Append(value).Append('\0');
            }
            FlushChunk(buffers, firstIds, startsPerChunk, chunk, starts, chunkFirstId);
            // Count sentinel used by Locate and the chunk lookups.
            firstIds.Add(total);
            return new FileSearchTextPool(
                buffers.ToArray(), firstIds.ToArray(), startsPerChunk.ToArray(), total);
        }

        private static void FlushChunk(
            List<string> buffers,
            List<int> firstIds,
            List<int[]> startsPerChunk,
            StringBuilder chunk,
            List<int> starts,
            int chunkFirstId)
        {
            if (starts.Count == 0)
                return;
            // Trailing entry lets the last value's length be worked out like any other.
            starts.Add(chunk.Length);
            buffers.Add(chunk.ToString());
            firstIds.Add(chunkFirstId);
            startsPerChunk.Add(starts.ToArray());
            chunk.Clear();
            starts.Clear();
        }
    }
}
