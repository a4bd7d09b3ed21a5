/*
 * Normalizes text for accent- and case-insensitive matching and builds search helpers on it: word
 * tokens, trigram sets, wildcard regexes, extension filters, display names, hashed local IDs and
 * an edit-distance score. Tokenize, GetTrigrams and Similarity all pass input through
 * NormalizeForSearch, so they agree on what counts as equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ThymeApp
{
    public static class FileSearchUtilities
    {
        /// <summary>
        /// Zero-width matches at lower-to-upper, digit-to-letter and letter-to-digit boundaries,
        /// which Tokenize turns into spaces.
        /// </summary>
        private static readonly Regex TokenBoundaryRegex = new Regex(
            "(?<=[a-z])(?=[A-Z])|(?<=\\d)(?=[A-Za-z])|(?<=[A-Za-z])(?=\\d)",
            RegexOptions.Compiled);

        private static readonly char[] TokenSeparators = new[]
        {
            ' ', '\t', '\r', '\n', '-', '_', '.', ',', ';', ':', '\\', '/', '(', ')', '[', ']', '{', '}'
        };

        /// <summary>
        /// Per-thread row buffers for LevenshteinDistance, so concurrent threads never share
        /// arrays; each thread starts with null and allocates on first use.
        /// </summary>
        [ThreadStatic]
        private static int[] _levPrevious;
        [ThreadStatic]
        private static int[] _levCurrent;

        public static string NormalizeForSearch(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // FormD splits accented letters into base letter plus combining marks, which the loop
            // drops, so Café becomes cafe.
            string normalized = value.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string[] Tokenize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return new string[0];

            // The boundary split runs before lowercasing because the case rule needs the original
            // casing; MyFile2Test.txt yields my, file, 2, test, txt.
            string prepared = TokenBoundaryRegex.Replace(value, " ");
            string normalized = NormalizeForSearch(prepared);
            return normalized.Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        public static HashSet<string> GetTrigrams(string value)
        {
            var result = new HashSet<string>();
            string normalized = NormalizeForSearch(value);
            // Under three characters the whole string is the only entry and empty input gives an
            // empty set; abcd gives abc and bcd.
            if (normalized.Length < 3)
            {
                if (normalized.Length > 0)
                    result.Add(normalized);
                return result;
            }

            for (int start = 0; start <= normalized.Length - 3; start++)
                result.Add(normalized.Substring(start, 3));

            return result;
        }

        public static Regex WildcardToRegex(string wildcard)
        {
            // Escaping makes every character literal before the escaped * and ? become .* and .,
            // so *.txt becomes ^.*\.txt$. Null acts as an empty pattern, and a match running past
            // 250 ms throws a timeout exception.
            string pattern = Regex.Escape(wildcard ?? string.Empty)
                .Replace("\\*", ".*")
                .Replace("\\?", ".");

            return new Regex(
                "^" + pattern + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(250));
        }

        public static bool IsExcludedByFilter(string path, IEnumerable<string> filters)
        {
            if (string.IsNullOrEmpty(path) || filters == null)
                return false;

            string extension = Path.GetExtension(path);
            foreach (string filter in filters)
            {
                if (string.IsNullOrWhiteSpace(filter))
                    continue;

                // A leading dot is optional, so txt and .TXT both exclude a.txt.
                string normalized = filter.Trim();
                if (!normalized.StartsWith("."))
                    normalized = "." + normalized;

                if (string.Equals(extension, normalized, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static string GetDisplayName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Trailing separators are stripped so C:\docs\ yields docs; if no name part remains,
            // the trimmed path is returned.
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? trimmed : name;
        }

        public static string CreateStableLocalId(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // Each character is uppercased before the xor-then-multiply step, so paths differing
            // only in case share an ID; unchecked lets the 64-bit multiply wrap. A 10-character
            // path gives local|a| followed by the 16-digit hash.
            unchecked
            {
                const ulong offset = 14695981039346656037;
                const ulong prime = 1099511628211;
                ulong hash = offset;

                for (int i = 0; i < path.Length; i++)
                {
                    char c = char.ToUpperInvariant(path[i]);
                    hash ^= c;
                    hash *= prime;
                }

                return "local|" + path.Length.ToString("x") + "|" + hash.ToString("x16");
            }
        }

        public static double Similarity(string source, string query)
        {
            source = NormalizeForSearch(source);
            query = NormalizeForSearch(query);

            // Two equal strings, even both empty, score 1; otherwise the score is 1 minus distance
            // over the longer length, so kitten vs sitting gives 1 - 3/7, about 0.571.
            if (source == query)
                return 1.0;
            if (source.Length == 0 || query.Length == 0)
                return 0;

            int maxLength = Math.Max(source.Length, query.Length);
            if (maxLength > 80)
                return 0;

            int distance = LevenshteinDistance(source, query);
            return 1.0 - ((double)distance / maxLength);
        }

        private static int LevenshteinDistance(string source, string target)
        {
            // Making source the shorter string keeps the buffers sized to the shorter length plus
            // one.
            if (source.Length > target.Length)
            {
                string temp = source;
                source = target;
                target = temp;
            }

            int rows = source.Length + 1;
            if (_levPrevious == null || _levPrevious.Length < rows)
            {
                _levPrevious = new int[rows + 16];
            }

            if (_levCurrent == null || _levCurrent.Length < rows)
            {
                _levCurrent = new int[rows + 16];
            }

            int[] previous = _levPrevious;
            int[] current = _levCurrent;

            for (int row = 0; row < rows; row++)
            {
                previous[row] = row;
            }

            // previous holds distances from each source prefix to the first column-1 target
            // characters; after the swap the newest row sits in previous, which is why the result
            // is read from it.
            for (int column = 1; column <= target.Length; column++)
            {
                current[0] = column;
                for (int row = 1; row < rows; row++)
                {
                    int substitution = source[row - 1] == target[column - 1] ? 0 : 1;
                    current[row] = Math.Min(
                        Math.Min(current[row - 1] + 1, previous[row] + 1),
                        previous[row - 1] + substitution);
                }

                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous[source.Length];
        }
    }
}
