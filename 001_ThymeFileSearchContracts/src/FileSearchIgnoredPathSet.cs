/*
 * Decides whether an absolute Windows path falls under a set of ignored paths. Each raw entry is
 * trimmed, environment-expanded, unquoted and given backslash separators, then resolved with
 * Path.GetFullPath into a rule. Entries that are not drive-letter or UNC absolute paths are
 * dropped. A rule matches its own path and, when it covers descendants, anything beneath it,
 * always ignoring case. The disk is checked only while the rules are built, so later changes on
 * disk do not alter an existing set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace Thyme.FileSearch.Contracts;

public sealed class FileSearchIgnoredPathSet
{
    private static readonly char[] QuoteChars = { '"', '\'' };
    private static readonly char[] SeparatorChars = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
    /// <summary>
    /// Holds at most one rule per normalized path. Among duplicates that differ only in case, the
    /// first one wins and fixes the IncludeDescendants flag.
    /// </summary>
    private readonly List<IgnoredPathRule> rules;

    /// <summary>
    /// Built from a null sequence, so it has no rules and IsIgnored always returns false.
    /// </summary>
    public static readonly FileSearchIgnoredPathSet Empty = new FileSearchIgnoredPathSet(null);

    public FileSearchIgnoredPathSet(IEnumerable<string> ignoredPaths)
    {
        rules = new List<IgnoredPathRule>();
        foreach (var ignoredPath in ignoredPaths ?? Enumerable.Empty<string>())
        {
            if (TryCreateRule(ignoredPath, out var rule) &&
                !rules.Any(existing => string.Equals(existing.Path, rule.Path, StringComparison.OrdinalIgnoreCase)))
            {
                rules.Add(rule);
            }
        }
    }

    public bool IsEmpty => rules.Count == 0;

    /// <summary>
    /// Builds a fresh list on each call, so callers can change it without affecting the rules.
    /// </summary>
    public IList<string> NormalizedPaths => rules.Select(rule => rule.Path).ToList();

    public bool IsIgnored(string path)
    {
        if (rules.Count == 0)
        {
            return false;
        }

        // The input is normalized the same way as the rules, so "c:/temp/" becomes "c:\temp" and
        // matches a rule of "C:\Temp".
        var normalizedPath = NormalizePath(path);
        if (string.IsNullOrEmpty(normalizedPath))
        {
            return false;
        }

        foreach (var rule in rules)
        {
            if (string.Equals(normalizedPath, rule.Path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Appending a separator stops rule C:\Temp from matching C:\Temp2\a while still
            // matching C:\Temp\a. A root rule such as C:\ already ends with one.
            var prefix = EndsWithSeparator(rule.Path) ? rule.Path : rule.Path + Path.DirectorySeparatorChar;
            if (rule.IncludeDescendants &&
                normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static IList<string> NormalizePaths(IEnumerable<string> ignoredPaths)
    {
        return new FileSearchIgnoredPathSet(ignoredPaths).NormalizedPaths;
    }

    /// <summary>
    /// Returns null for blank input, relative input, drive-relative input such as "C:foo", and
    /// anything Path.GetFullPath throws on. Otherwise it returns the full path with trailing
    /// separators removed.
    /// </summary>
    public static string NormalizePath(string path)
    {
        var prepared = PreparePath(path);
        if (string.IsNullOrWhiteSpace(prepared) || !IsAbsoluteWindowsPath(prepared))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(prepared);
            var root = Path.GetPathRoot(fullPath);
            fullPath = fullPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            // A bare root keeps its trailing separator, because trimming "C:\" would leave "C:",
            // which is not an absolute root.
            if (!string.IsNullOrEmpty(root) &&
                string.Equals(TrimTrailingSeparators(fullPath), TrimTrailingSeparators(root), StringComparison.OrdinalIgnoreCase))
            {
                return root.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }

            return TrimTrailingSeparators(fullPath);
        }
        catch
        {
            return null;
        }
    }

    private static bool TryCreateRule(string rawPath, out IgnoredPathRule rule)
    {
        rule = null;
        var prepared = PreparePath(rawPath);
        var normalized = NormalizePath(prepared);
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        // A rule covers descendants when the raw entry ends with a separator, names an existing
        // directory, or names nothing on disk. Only an existing file given without a trailing
        // separator gets an exact-match rule.
        var includeDescendants = EndsWithSeparator(prepared) ||
                                 Directory.Exists(normalized) ||
                                 !File.Exists(normalized);
        rule = new IgnoredPathRule(normalized, includeDescendants);
        return true;
    }

    private static string PreparePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Environment variables are expanded before quotes are stripped. Leading and trailing
        // single or double quotes are then removed, so a quoted "%TEMP%\x" still resolves.
        var expanded = Environment.ExpandEnvironmentVariables(path.Trim()).Trim(QuoteChars).Trim();
        if (string.IsNullOrWhiteSpace(expanded))
        {
            return null;
        }

        return expanded.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
    }

    private static bool IsAbsoluteWindowsPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
        {
            return false;
        }

        var root = Path.GetPathRoot(path);
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        root = root.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // Accepts a root made of a letter, a colon and a separator, such as D:\.
        if (root.Length >= 3 && root[1] == ':' && root[2] == Path.DirectorySeparatorChar)
        {
            return char.IsLetter(root[0]);
        }

        // A UNC root such as \\server\share needs a non-empty server segment and a non-empty share
        // segment, so \\server alone is rejected.
        if (root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var segments = root.Trim(Path.DirectorySeparatorChar)
                .Split(Path.DirectorySeparatorChar);
            return segments.Length >= 2 && segments[0].Length > 0 && segments[1].Length > 0;
        }

        return false;
    }

    private static bool EndsWithSeparator(string path)
    {
        return !string.IsNullOrEmpty(path) && SeparatorChars.Contains(path[path.Length - 1]);
    }

    private static string TrimTrailingSeparators(string path)
    {
        return string.IsNullOrEmpty(path) ? path : path.TrimEnd(SeparatorChars);
    }

    private sealed class IgnoredPathRule
    {
        public IgnoredPathRule(string path, bool includeDescendants)
        {
            Path = path;
            IncludeDescendants = includeDescendants;
        }

        public string Path { get; }

        public bool IncludeDescendants { get; }
    }
}
