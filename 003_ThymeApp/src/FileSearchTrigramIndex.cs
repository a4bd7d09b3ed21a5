/*
 * Builds a case-sensitive inverted index over a FileSearchTextPool and uses it to find records
 * containing a needle. Build packs every distinct trigram of each record into a key and appends
 * the record id to that key's posting list. CollectIdsContaining packs the needle's trigrams the
 * same way and starts from the shortest posting list. Each candidate is kept only if every other
 * list holds it and the pool confirms ordinal containment. Ids are pool ordinals, so results only
 * make sense against the pool the index was built from.
 */
using System;
using System.Collections.Generic;

namespace ThymeApp;

/// <summary>
/// Case-sensitive trigram index keyed directly by record text ordinal.
/// </summary>
public sealed class FileSearchTrigramIndex
{
    /// <summary>
    /// Window size; values and needles shorter than three chars produce no keys.
    /// </summary>
    private const int TrigramLength = 3;

    /// <summary>
    /// Posting lists keyed by a 30-bit trigram key built from the low 10 bits of each
    /// UTF-16 code unit. Different trigrams may share a key, so candidates are verified.
    /// </summary>
    private readonly Dictionary<int, int[]> _postings;

    /// <summary>
    /// Size of the pool snapshot the index was built from.
    /// </summary>
    public int PoolCount { get; private set; }

    private FileSearchTrigramIndex(
        Dictionary<int, int[]> postings,
        int poolCount)
    {
        _postings = postings;
        PoolCount = poolCount;
    }

    public static FileSearchTrigramIndex Build(FileSearchTextPool pool)
    {
        if (pool == null || pool.Count == 0)
        {
            return Empty;
        }

        Dictionary<int, List<int>> builders =
            new Dictionary<int, List<int>>();
        // Reused per record so a trigram repeated inside one value adds the id once, keeping each
        // posting list free of duplicates.
        HashSet<int> keys = new HashSet<int>();
        for (int id = 0; id < pool.Count; id++)
        {
            int length = pool.GetLength(id);
            if (length < TrigramLength)
            {
                continue;
            }
            keys.Clear();
            // A value of length 5 yields offsets 0, 1 and 2, so three trigrams.
            int last = length - TrigramLength;
            for (int offset = 0; offset <= last; offset++)
            {
                int key = PackTrigram(pool, id, offset);
                if (!keys.Add(key))
                {
                    continue;
                }
                List<int> matches;
                if (!builders.TryGetValue(key, out matches))
                {
                    matches = new List<int>(4);
                    builders.Add(key, matches);
                }
                matches.Add(id);
            }
        }

        Dictionary<int, int[]> postings =
            new Dictionary<int, int[]>(builders.Count);
        foreach (KeyValuePair<int, List<int>> pair in builders)
        {
            // Records are scanned in ascending id order, so the list is already sorted.
            int[] ids = pair.Value.ToArray();
            postings[pair.Key] = ids;
        }
        return new FileSearchTrigramIndex(postings, pool.Count);
    }

    /// <summary>
    /// Returns matches in ascending id order because candidates come from a sorted posting list;
    /// needles under three chars or containing NUL yield an empty list.
    /// </summary>
    public List<int> CollectIdsContaining(
        FileSearchTextPool pool,
        string needle,
        Func<bool> isSuperseded = null)
    {
        List<int> results = new List<int>();
        if (pool == null
            || string.IsNullOrEmpty(needle)
            || needle.Length < TrigramLength
            || needle.IndexOf('\0') >= 0)
        {
            return results;
        }

        int last = needle.Length - TrigramLength;
        int[] rarest = null;
        int bestLength = int.MaxValue;
        for (int offset = 0; offset <= last; offset++)
        {
            if (isSuperseded != null && isSuperseded())
            {
                return results;
            }
            int key = PackTrigram(needle, offset);
            int[] ids;
            // A trigram with no postings proves no record can contain the needle, so the scan
            // stops here.
            if (!_postings.TryGetValue(key, out ids) || ids.Length == 0)
            {
                return results;
            }
            if (ids.Length < bestLength)
            {
                rarest = ids;
                bestLength = ids.Length;
            }
        }
        if (rarest == null)
        {
            return results;
        }

        for (int i = 0; i < rarest.Length; i++)
        {
            // Polls the cancel callback on candidates 0, 1024, 2048 and so on; a break returns the
            // matches found so far.
            if ((i & 1023) == 0 && isSuperseded != null && isSuperseded())
            {
                break;
            }
            int id = rarest[i];
            bool allTrigrams = true;
            for (int offset = 0; offset <= last; offset++)
            {
                int key = PackTrigram(needle, offset);
                // The indexer cannot throw here because the first loop already found every needle
                // key.
                int[] ids = _postings[key];
                // The candidate came from the rarest list, so that list needs no check.
                if (!ReferenceEquals(ids, rarest) && Array.BinarySearch(ids, id) < 0)
                {
                    allTrigrams = false;
                    break;
                }
            }
            // Posting presence only proves a record contains each trigram somewhere; final
            // ordinal containment remains the correctness boundary.
            if (allTrigrams && pool.ValueContains(id, needle))
            {
                results.Add(id);
            }
        }
        return results;
    }

    private static int PackTrigram(FileSearchTextPool pool, int id, int offset)
    {
        // Masking to 10 bits lets 'a' (0x61) and U+0461 share bits, which is why hits are
        // verified; three 10-bit fields keep the key within 30 bits.
        int first = pool.GetChar(id, offset) & 1023;
        int second = pool.GetChar(id, offset + 1) & 1023;
        int third = pool.GetChar(id, offset + 2) & 1023;
        return first | (second << 10) | (third << 20);
    }

    private static int PackTrigram(string needle, int offset)
    {
        int first = needle[offset] & 1023;
        int second = needle[offset + 1] & 1023;
        int third = needle[offset + 2] & 1023;
        return first | (second << 10) | (third << 20);
    }

    /// <summary>
    /// Has no postings, so any query of three or more chars misses on its first key and returns
    /// empty.
    /// </summary>
    public static readonly FileSearchTrigramIndex Empty =
        new FileSearchTrigramIndex(new Dictionary<int, int[]>(), 0);
}
