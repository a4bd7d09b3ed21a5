/*
 * Scores each candidate record against a parsed query and returns the best MaxResults of them,
 * ordered by the query's sort mode. A record's score is its best positive term score, scaled down
 * for some sources, raised for matching folders and recent changes, lowered for deep paths in
 * short-prefix searches, then clamped to 0..1. Records that score 0 are dropped. Rank keeps the
 * leaders in a small unsorted list and tracks its lowest score as the bar a new record must beat.
 * Sorting is applied only to that kept list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThymeApp
{
    public class FileSearchRanker
    {
        /// <summary>
        /// A null sequence returns an empty list. Otherwise the sequence is read exactly once, in a
        /// single pass.
        /// </summary>
        public IList<FileSearchResult> Rank(IEnumerable<FileSearchRecord> candidates, ParsedFileSearchQuery parsed, FileSearchQuery query)
        {
            if (candidates == null)
            {
                return new List<FileSearchResult>();
            }

            int limit = Math.Max(1, query.MaxResults);
            PerfSpan rankSpan = PerfTracer.Begin("FileSearch.Rank");
            // The capacity is limit + 1 because the list briefly holds one extra entry before the
            // weakest is removed.
            var top = new List<FileSearchResult>(limit + 1);
            // The floor is compared only once the list is full, so starting at MaxValue cannot
            // block early entries.
            double floor = double.MaxValue;
            int considered = 0;
            int scored = 0;

            foreach (var record in candidates)
            {
                considered++;
                double score = Score(record, parsed);
                if (score <= 0)
                {
                    continue;
                }

                scored++;
                // A newcomer must be strictly above the floor, so ties keep the earlier record.
                // With a limit of 2 and scores 0.8, 0.5, 0.5, the third record is not added.
                if (top.Count < limit || score > floor)
                {
                    top.Add(ToResult(record, score));
                    if (top.Count > limit)
                    {
                        // A linear scan finds the lowest score, and the first lowest is removed.
                        // The cost is proportional to the limit for each accepted record.
                        int weakestIndex = 0;
                        for (int i = 1; i < top.Count; i++)
                        {
                            if (top[i].Score < top[weakestIndex].Score)
                            {
                                weakestIndex = i;
                            }
                        }
                        top.RemoveAt(weakestIndex);
                    }

                    // The floor is recomputed after every insert, because the removal can change
                    // the minimum.
                    floor = double.MaxValue;
                    for (int i = 0; i < top.Count; i++)
                    {
                        if (top[i].Score < floor)
                        {
                            floor = top[i].Score;
                        }
                    }
                }

            }

            // Sorting happens after selection, so the sort mode orders only the kept results and
            // never decides which records survive.
            var ranked = ApplySort(top, query);
            rankSpan.End();
            return ranked.ToList();
        }

        /// <summary>
        /// Terms are combined by maximum, not by sum: a record matching two terms at 0.85 and 0.45
        /// gets a base of 0.85. Terms with the Not operator add nothing here.
        /// </summary>
        private double Score(FileSearchRecord record, ParsedFileSearchQuery parsed)
        {
            double best = 0;

            foreach (var term in parsed.Terms)
            {
                if (term.Operator == FileSearchBooleanOperator.Not)
                {
                    continue;
                }

                double termScore = ScoreTerm(record, term);
                if (termScore > best)
                {
                    best = termScore;
                }
            }

            // This covers ext:pdf, whose term is not kept as a scored term. Every record then gets
            // a base of 0.65, whatever its own extension.
            if (parsed.Terms.Count == 0 && !string.IsNullOrEmpty(parsed.ExtensionFilter))
            {
                best = 0.65;
            }

            if (best <= 0)
            {
                return 0;
            }

            var result = best;
            // For example, a name-prefix match of 0.85 on a cloud-only record becomes 0.7225.
            if (record.Source == FileSearchSource.DriveLocalMirror)
            {
                result *= 0.95;
            }
            else if (record.Source == FileSearchSource.DriveCloudOnly || record.Source == FileSearchSource.LocalRemovable)
            {
                result *= 0.85;
            }

            if (parsed.FolderOnly && record.ItemType == FileSearchItemType.Folder)
            {
                // This bonus applies only when the query asks for folders and the record is a
                // folder.
                result += 0.10;
            }

            result += RecencyBoost(record.ModifiedUtc);
            result -= DepthPenalty(record, parsed);

            // The clamp caps boosted scores: an exact name match of 1.0 plus the full 0.20 recency
            // boost is stored as 1.
            return Math.Max(0, Math.Min(1, result));
        }

        /// <summary>
        /// Pattern and wildcard terms try the name first, then the path, and score 0.5 or 0.75. A
        /// path: term scores 0.55 on a substring match, and a name: term uses only the name tiers.
        /// Other terms fall through the name tiers, then a path substring worth 0.45, then fuzzy
        /// similarity.
        /// </summary>
        private double ScoreTerm(FileSearchRecord record, FileSearchTerm term)
        {
            string name = record.NormalizedName ?? string.Empty;
            string value = term.NormalizedValue ?? string.Empty;

            if (term.Kind == FileSearchTermKind.Regex || term.Kind == FileSearchTermKind.Wildcard)
            {
                if (term.Regex == null)
                {
                    return 0;
                }

                bool matched = term.Regex.IsMatch(name) || term.Regex.IsMatch(GetNormalizedPath(record));
                return matched ? (term.Kind == FileSearchTermKind.Regex ? 0.5 : 0.75) : 0;
            }

            if (term.Field == "path")
            {
                return GetNormalizedPath(record).Contains(value) ? 0.55 : 0;
            }

            if (term.Field == "name")
            {
                return ScoreName(name, record.Tokens, value);
            }

            double nameScore = ScoreName(name, record.Tokens, value);
            if (nameScore > 0)
            {
                return nameScore;
            }

            if (GetNormalizedPath(record).Contains(value))
            {
                return 0.45;
            }

            // Fuzzy typo / transposition tolerance.
            double similarity = FileSearchUtilities.Similarity(name, value);
            if (similarity >= 0.72)
            {
                // A similarity of 0.72 scores 0.48 and a similarity of 1.0 scores 0.55, so fuzzy
                // matches always rank below exact path substrings, which score 0.45 only once
                // scaled.
                return 0.30 + similarity * 0.25;
            }

            return 0;
        }

        /// <summary>
        /// The tiers are: equal name 1.0, name prefix 0.85, prefix of any '|'-separated token 0.75,
        /// substring 0.65. An empty value, as from "name:", is a prefix of every name, so every
        /// record scores at least 0.85.
        /// </summary>
        private static double ScoreName(string normalizedName, string tokens, string value)
        {
            if (normalizedName == value)
            {
                return 1.0;
            }

            if (normalizedName.StartsWith(value))
            {
                return 0.85;
            }

            if (!string.IsNullOrEmpty(tokens))
            {
                foreach (var token in tokens.Split('|'))
                {
                    if (token.StartsWith(value))
                    {
                        return 0.75;
                    }
                }
            }

            return normalizedName.Contains(value) ? 0.65 : 0;
        }

        /// <summary>
        /// When the stored normalized path is empty, the full path is normalized again on every
        /// call.
        /// </summary>
        private static string GetNormalizedPath(FileSearchRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            return string.IsNullOrEmpty(record.NormalizedPath)
                ? FileSearchUtilities.NormalizeForSearch(record.FullPath ?? string.Empty)
                : record.NormalizedPath;
        }

        /// <summary>
        /// The boost falls linearly from 0.20 at age 0 to 0 at 365 days. A record 73 days old gets
        /// 0.20 × (1 − 0.2) = 0.16. Future timestamps count as age 0, and MinValue means the date
        /// is unknown, so it gets no boost.
        /// </summary>
        private static double RecencyBoost(DateTime modifiedUtc)
        {
            if (modifiedUtc == DateTime.MinValue)
            {
                return 0;
            }

            var age = DateTime.UtcNow - modifiedUtc;
            if (age.TotalDays < 0)
            {
                age = TimeSpan.Zero;
            }

            if (age.TotalDays >= 365)
            {
                return 0;
            }

            return 0.20 * (1.0 - age.TotalDays / 365.0);
        }

        private static double DepthPenalty(FileSearchRecord record, ParsedFileSearchQuery parsed)
        {
            if (parsed.Intent != FileSearchIntent.ShortPrefix || string.IsNullOrEmpty(record.FullPath))
            {
                return 0;
            }

            // Both kinds of slash are counted. C:\a\b\c\d\e\f\g\h.txt has 8, which is more than 7,
            // so it loses 0.10.
            int depth = record.FullPath.Count(c => c == '\\' || c == '/');
            return depth > 7 ? 0.10 : 0;
        }

        /// <summary>
        /// Ascending sorts order by the chosen key and break ties by score. Descending sorts order
        /// by score first for name, extension and date, but by size first for BySize. The default
        /// branch covers ByLastModifiedDate and any other mode value.
        /// </summary>
        private static IEnumerable<FileSearchResult> ApplySort(IEnumerable<FileSearchResult> results, FileSearchQuery query)
        {
            bool ascending = query.SortAscending;
            switch (query.SortMode)
            {
                case FileSearchSortMode.ByName:
                    return ascending
                        ? results.OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.Score)
                        : results.OrderByDescending(r => r.Score).ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase);
                case FileSearchSortMode.ByExtension:
                    return ascending
                        ? results.OrderBy(r => r.Extension, StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.Score)
                        : results.OrderByDescending(r => r.Score).ThenByDescending(r => r.Extension, StringComparer.OrdinalIgnoreCase);
                case FileSearchSortMode.BySize:
                    return ascending
                        ? results.OrderBy(r => r.SizeBytes).ThenByDescending(r => r.Score)
                        : results.OrderByDescending(r => r.SizeBytes).ThenByDescending(r => r.Score);
                default:
                    return ascending
                        ? results.OrderBy(r => r.ModifiedUtc).ThenByDescending(r => r.Score)
                        : results.OrderByDescending(r => r.Score).ThenByDescending(r => r.ModifiedUtc);
            }
        }

        /// <summary>
        /// ParentPath falls back to the directory part of FullPath, and DriveAccountKey comes from
        /// the record's VolumeOrAccountId.
        /// </summary>
        private static FileSearchResult ToResult(FileSearchRecord record, double score)
        {
            return new FileSearchResult
            {
                FullPath = record.FullPath,
                DisplayName = record.DisplayName,
                ParentPath = record.ParentPath ?? GetParentPath(record.FullPath),
                Extension = record.Extension,
                ItemType = record.ItemType,
                Source = record.Source,
                IsAvailable = record.IsAvailable,
                IsCloudOnly = record.Source == FileSearchSource.DriveCloudOnly,
                SizeBytes = record.SizeBytes,
                ModifiedUtc = record.ModifiedUtc,
                DriveAccountKey = record.VolumeOrAccountId,
                DriveResourceId = record.DriveResourceId,
                Score = score
            };
        }

        /// <summary>
        /// Each entry is written as "name:0.850", with the name clipped to 40 characters, and
        /// entries are joined with " | ".
        /// </summary>
        private static string FormatResults(IEnumerable<FileSearchResult> results)
        {
            if (results == null)
            {
                return string.Empty;
            }

            return string.Join(" | ", results.Select(result =>
                string.Format("{0}:{1:F3}", Clip(result.DisplayName, 40), result.Score)));
        }

        /// <summary>
        /// A null value returns an empty string. A longer value keeps its first maxLength
        /// characters followed by "...".
        /// </summary>
        private static string Clip(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method, including evaluation of
        /// their arguments, are left out of builds without DEBUG.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void LogRankDebug(string message)
        {
            try
            {
                Log.Info(message);
            }
            catch
            {
                // Diagnostics must never affect ranking.
            }
        }

        /// <summary>
        /// Returns null for an empty path, for a root such as "C:\" whose GetDirectoryName result
        /// is null, and whenever GetDirectoryName throws.
        /// </summary>
        private static string GetParentPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            try
            {
                return System.IO.Path.GetDirectoryName(fullPath);
            }
            catch
            {
                return null;
            }
        }
    }
}
