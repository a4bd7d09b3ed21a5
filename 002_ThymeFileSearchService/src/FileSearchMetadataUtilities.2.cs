/*
 * Turns file paths and names into forms used for matching: a case- and accent-folded string, word
 * tokens split at separators and at lowercase-to-uppercase boundaries, a display name from the
 * last path segment, and a compact id hashed from the path. The methods share only two read-only
 * lookup tables. Tokenize calls NormalizeForSearch, and it must split camel case first, because
 * folding removes the case difference the split looks for.
 */
using System.Security.Cryptography;
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;

namespace Thyme.FileSearch.Service
{
    internal static class FileSearchMetadataUtilities
    {
        /// <summary>
        /// Matches the empty position between an ASCII lowercase and an ASCII uppercase letter, so
        /// "myFile" becomes "my File".
        /// </summary>
        private static readonly Regex CamelBoundaryRegex = new Regex("(?<=[a-z])(?=[A-Z])", RegexOptions.Compiled);
        private static readonly char[] TokenSeparators = { ' ', '\t', '\r', '\n', '-', '_', '.', ',', ';', ':', '\\', '/', '(', ')', '[', ']', '{', '}' };

        public static string NormalizeForSearch(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // FormD splits accented letters into a base letter plus combining marks, e.g. "Café"
            // becomes "Cafe" plus U+0301; the marks are dropped below and the rest recomposed,
            // giving "cafe".
            string decomposed = value.Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder(decomposed.Length);

            foreach (char character in decomposed)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(character);
                if (category != UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(character));
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string[] Tokenize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return new string[0];

            // Example: "myFile-Name.txt" becomes "my File-Name.txt", then "my file-name.txt", then
            // the tokens my, file, name, txt.
            string separated = CamelBoundaryRegex.Replace(value, " ");
            string normalized = NormalizeForSearch(separated);
            return normalized.Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string GetDisplayName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Trailing separators are trimmed first, so "C:\Docs\" yields "Docs"; for a drive root
            // like "C:\" the file name is empty and the trimmed "C:" is returned.
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fileName = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(fileName) ? trimmed : fileName;
        }

        public static string CreateStableLocalId(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // 64-bit FNV-1a over the uppercased characters, so paths differing only in case get
            // the same id; the multiply wraps modulo 2^64 in the default unchecked context. A
            // 4-character path gives "local|4|" followed by 16 hex digits.
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < path.Length; i++)
            {
                char value = char.ToUpperInvariant(path[i]);
                hash ^= value;
                hash *= 1099511628211UL;
            }
            return "local|" + path.Length.ToString("x") + "|" + hash.ToString("x16");
        }
    }
}
