using System;

namespace ThymeApp.Services
{
    /// <summary>
    /// Typo-tolerant matching for the settings search, built on SearchService's Levenshtein.
    /// </summary>
    public static class FuzzyMatcher
    {
        /// <summary>
        /// Similarity from 0 to 1 between the query and the closest word of the keywords, as
        /// 1 - distance / longer length, ignoring case. A word counts only within 1 edit, or 2 edits
        /// when the longer of the two has 6 or more characters; no such word gives 0. For example,
        /// "settngs" against "settings" gives 0.875.
        /// </summary>
        public static double FindBestWordMatch(string keywords, string query)
        {
            if (string.IsNullOrEmpty(keywords) || string.IsNullOrEmpty(query))
                return 0;

            query = query.ToLowerInvariant();
            double best = 0;
            foreach (string word in keywords.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int longer = Math.Max(word.Length, query.Length);
                int distance = SearchService.CalculateLevenshteinDistance(word, query);
                if (distance <= (longer >= 6 ? 2 : 1))
                    best = Math.Max(best, 1.0 - (double)distance / longer);
            }
            return best;
        }
    }
}
