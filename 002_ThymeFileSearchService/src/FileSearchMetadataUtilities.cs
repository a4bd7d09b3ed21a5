/*
 * Turns names and paths into search-ready forms. NormalizeForSearch lowercases text and strips
 * accents, and Tokenize splits camel case and punctuation into normalized words. GetDisplayName
 * picks the last path segment, and CreateStableLocalId hashes a path, ignoring case, into a
 * compact id.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Thyme.FileSearch.Service;

internal static class FileSearchMetadataUtilities
{
    /// <summary>
    /// Matches the empty gap between an ASCII lowercase letter and an uppercase one, so "XMLParser"
    /// has no match and stays one word.
    /// </summary>
    private static readonly Regex CamelBoundaryRegex = new("(?<=[a-z])(?=[A-Z])", RegexOptions.Compiled);
    private static readonly char[] TokenSeparators =
    [
        ' ', '\t', '\r', '\n', '-', '_', '.', ',', ';', ':', '\\', '/', '(', ')', '[', ']', '{', '}'
    ];

    /// <summary>
    /// Decomposes to FormD, drops combining marks, lowercases, then recomposes, so "Café" becomes
    /// "cafe"; null or empty input gives an empty string.
    /// </summary>
    public static string NormalizeForSearch(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    public static string[] Tokenize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        // Camel splitting runs before lowercasing, because afterwards no boundary is left:
        // "MyFile_Name.txt" becomes "My File_Name.txt", then "my", "file", "name", "txt".
        var expanded = CamelBoundaryRegex.Replace(value, " ");
        return NormalizeForSearch(expanded)
            .Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries);
    }

    public static string GetDisplayName(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // The trailing separator is trimmed first so "C:\Docs\" yields "Docs"; for "C:\" the trim
        // leaves "C:", which has no file-name part, so "C:" itself is returned.
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    public static string? CreateStableLocalId(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // An FNV-1a-style hash over UTF-16 code units, each uppercased first so paths that differ
        // only in case share an id; in the default unchecked context the multiply wraps in 64
        // bits.
        const ulong offsetBasis = 14695981039346656037;
        const ulong prime = 1099511628211;
        var hash = offsetBasis;
        foreach (var ch in path)
        {
            var normalized = char.ToUpperInvariant(ch);
            hash ^= normalized;
            hash *= prime;
        }

        // The hex length of the original path is joined to the 16-digit hash, so a 4-character
        // path gives "local|4|" followed by the hash; null or empty input gives null.
        return "local|" + path.Length.ToString("x") + "|" + hash.ToString("x16");
    }
}
