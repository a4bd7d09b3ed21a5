/*
 * Turns a raw query string into a ParsedFileSearchQuery of scored terms plus filters and an
 * intent. A bare drive root such as "D:" returns at once. Any other input is split into tokens
 * that keep quoted phrases and slash-delimited patterns whole. An AND, OR or NOT keyword sets the
 * operator for the next term only. Each remaining token becomes a term, and field prefixes such as
 * ext:, path: or source: also set filters and an intent. If no field set an intent, InferIntent
 * derives one from the whole trimmed text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ThymeApp
{
    public class ParsedFileSearchQuery
    {
        /// <summary>
        /// The list is created once in the constructor and is only added to, never replaced.
        /// </summary>
        public IList<FileSearchTerm> Terms { get; private set; }
        public FileSearchIntent Intent { get; set; }
        public bool FolderOnly { get; set; }
        public bool FileOnly { get; set; }
        /// <summary>
        /// Set by the caller from FileSearchQuery.SearchWholeWords: text terms then match whole
        /// words of the name only.
        /// </summary>
        public bool WholeWords { get; set; }
        public string ExtensionFilter { get; set; }
        public string PathFilter { get; set; }
        public string NameFilter { get; set; }
        /// <summary>
        /// Null means no source: term was given, or its value was not recognised.
        /// </summary>
        public FileSearchSource? SourceFilter { get; set; }

        public ParsedFileSearchQuery()
        {
            Terms = new List<FileSearchTerm>();
            Intent = FileSearchIntent.General;
        }
    }

    public class FileSearchQueryParser
    {
        /// <summary>
        /// foldersOnly only seeds FolderOnly. A folder: term can also turn it on, and nothing here
        /// turns it off.
        /// </summary>
        public ParsedFileSearchQuery Parse(string input, bool foldersOnly)
        {
            var parsed = new ParsedFileSearchQuery
            {
                FolderOnly = foldersOnly
            };

            // Empty input gives General intent, no terms and no extension filter, so the ranker
            // scores every record 0 and returns nothing.
            if (string.IsNullOrWhiteSpace(input))
            {
                return parsed;
            }

            var trimmed = input.Trim();
            // Only an exact letter-plus-colon input matches. "D:" sets PathFilter "D:" with no
            // terms, while "D:\" is three characters long and is parsed as an ordinary query.
            if (IsDriveRoot(trimmed))
            {
                parsed.Intent = FileSearchIntent.DriveRoot;
                parsed.PathFilter = trimmed;
                return parsed;
            }

            var tokens = TokenizeKeepingQuotesAndRegex(trimmed);
            // An operator keyword lasts for one term, because op is reset after each term. For "a
            // OR b c", a is And, b is Or and c is And.
            var op = FileSearchBooleanOperator.And;
            foreach (var token in tokens)
            {
                if (string.Equals(token, "AND", StringComparison.OrdinalIgnoreCase))
                {
                    op = FileSearchBooleanOperator.And;
                    continue;
                }

                if (string.Equals(token, "OR", StringComparison.OrdinalIgnoreCase))
                {
                    op = FileSearchBooleanOperator.Or;
                    continue;
                }

                if (string.Equals(token, "NOT", StringComparison.OrdinalIgnoreCase))
                {
                    op = FileSearchBooleanOperator.Not;
                    continue;
                }

                // ParseTerm can still turn the operator into Not when the token starts with '-'.
                var term = ParseTerm(token, op);
                // This runs before the folder:/file: conversion below, so those prefixes still set
                // FolderOnly or FileOnly.
                ApplyFieldShortcut(parsed, term);
                // folder: and file: only narrow the item type, so their word stays a plain text
                // term: "folder:docs" searches folders for "docs".
                if (term.Kind == FileSearchTermKind.Field && (term.Field == "folder" || term.Field == "file") && term.NormalizedValue.Length > 0)
                {
                    term.Kind = FileSearchTermKind.Text;
                    term.Field = null;
                }
                // Other field terms than name and path are kept only as filters set by
                // ApplyFieldShortcut and are not added as scored terms. A field term whose value
                // is quoted, a pattern or a wildcard has a different kind and is always kept.
                if (term.Kind != FileSearchTermKind.Field || IsSearchableField(term.Field))
                {
                    parsed.Terms.Add(term);
                }
                op = FileSearchBooleanOperator.And;
            }

            // InferIntent looks at the whole trimmed input, not at the tokens.
            InferIntent(parsed, trimmed);
            return parsed;
        }

        private static bool IsDriveRoot(string value)
        {
            return value.Length == 2 && char.IsLetter(value[0]) && value[1] == ':';
        }

        /// <summary>
        /// Quotes and slashes switch modes and are kept in the token. Whitespace and parentheses
        /// split tokens only outside both modes, and parentheses are thrown away rather than
        /// grouping anything. A quote inside a pattern and a slash inside quotes are plain
        /// characters. For example, name:"my file" (a /x y/) gives the tokens name:"my file", a and
        /// /x y/. An unclosed quote keeps the rest of the input in one token.
        /// </summary>
        private static IList<string> TokenizeKeepingQuotesAndRegex(string input)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool inQuote = false;
            bool inRegex = false;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == '"' && !inRegex)
                {
                    inQuote = !inQuote;
                    current.Append(c);
                    continue;
                }

                if (c == '/' && !inQuote)
                {
                    inRegex = !inRegex;
                    current.Append(c);
                    continue;
                }

                if (char.IsWhiteSpace(c) && !inQuote && !inRegex)
                {
                    Flush(tokens, current);
                    continue;
                }

                if ((c == '(' || c == ')') && !inQuote && !inRegex)
                {
                    Flush(tokens, current);
                    continue;
                }

                current.Append(c);
            }

            Flush(tokens, current);
            return tokens;
        }

        /// <summary>
        /// The empty check keeps back-to-back separators, such as "a  (b", from adding empty
        /// tokens.
        /// </summary>
        private static void Flush(IList<string> tokens, StringBuilder current)
        {
            if (current.Length == 0)
            {
                return;
            }

            tokens.Add(current.ToString());
            current.Clear();
        }

        /// <summary>
        /// Kinds are checked in order: phrase, then pattern, then wildcard, then field, then plain
        /// text. A lone "-" has length 1, so it stays a text term and does not become a negation.
        /// </summary>
        private static FileSearchTerm ParseTerm(string token, FileSearchBooleanOperator op)
        {
            if (token.StartsWith("-") && token.Length > 1)
            {
                op = FileSearchBooleanOperator.Not;
                token = token.Substring(1);
            }

            string field = null;
            string raw = token;
            int colon = token.IndexOf(':');
            // A colon at index 0 is not a field separator, so ":abc" stays as text. Only the first
            // colon splits, so "path:C:\x" has the field "path" and the value "C:\x".
            // A drive letter followed by a separator, as in "C:\x", is a path, not a field.
            if (colon > 0 && !(colon == 1 && char.IsLetter(token[0]) && token.Length > 2 && (token[2] == '\\' || token[2] == '/')))
            {
                // The field name is lowercased so that the switch in ApplyFieldShortcut and the
                // ranker's "path"/"name" checks compare against lowercase names.
                field = token.Substring(0, colon).ToLowerInvariant();
                raw = token.Substring(colon + 1);
            }

            var kind = FileSearchTermKind.Text;
            Regex regex = null;
            // Only the outer quotes are removed: "annual report" becomes the phrase annual report.
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
            {
                kind = FileSearchTermKind.Phrase;
                raw = raw.Substring(1, raw.Length - 2);
            }
            else if (raw.Length >= 2 && raw[0] == '/' && raw[raw.Length - 1] == '/')
            {
                kind = FileSearchTermKind.Regex;
                // The text between the slashes is the pattern. Matching ignores case and stops
                // after 250 ms. A malformed pattern makes the Regex constructor throw, and Parse
                // does not catch it. RawValue keeps the slashes.
                regex = new Regex(raw.Substring(1, raw.Length - 2), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            else if (raw.IndexOf('*') >= 0 || raw.IndexOf('?') >= 0)
            {
                kind = FileSearchTermKind.Wildcard;
                // The wildcard pattern is built from the normalized value, so it is matched
                // against the normalized name and path.
                regex = FileSearchUtilities.WildcardToRegex(FileSearchUtilities.NormalizeForSearch(raw));
            }
            else if (!string.IsNullOrEmpty(field))
            {
                kind = FileSearchTermKind.Field;
            }

            // Leading dots are removed only from NormalizedValue, so ".pdf" compares as pdf while
            // RawValue keeps the dot.
            return new FileSearchTerm
            {
                Operator = op,
                Kind = kind,
                Field = field,
                RawValue = raw,
                NormalizedValue = FileSearchUtilities.NormalizeForSearch(raw.TrimStart('.')),
                Regex = regex
            };
        }

        /// <summary>
        /// Only name and path field terms reach the ranker. Other fields work solely through the
        /// filters set in ApplyFieldShortcut.
        /// </summary>
        private static bool IsSearchableField(string field)
        {
            return string.Equals(field, "name", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(field, "path", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A later field term overwrites the filter or intent set by an earlier one, and an unknown
        /// field name changes nothing. Because Parse checks the intent before calling InferIntent,
        /// an intent set here is never replaced.
        /// </summary>
        private static void ApplyFieldShortcut(ParsedFileSearchQuery parsed, FileSearchTerm term)
        {
            if (string.IsNullOrEmpty(term.Field))
            {
                return;
            }

            switch (term.Field)
            {
                case "folder":
                    parsed.FolderOnly = true;
                    parsed.Intent = FileSearchIntent.FolderOnly;
                    break;
                case "file":
                    parsed.FileOnly = true;
                    break;
                case "ext":
                    // The extension comes from RawValue and is only trimmed of dots and
                    // lowercased, not normalized: ext:.PDF gives pdf.
                    parsed.ExtensionFilter = term.RawValue.TrimStart('.').ToLowerInvariant();
                    parsed.Intent = FileSearchIntent.ExtensionOnly;
                    break;
                case "path":
                    parsed.PathFilter = term.NormalizedValue;
                    parsed.Intent = FileSearchIntent.PathFragment;
                    break;
                case "name":
                    parsed.NameFilter = term.NormalizedValue;
                    break;
                case "source":
                    // An unrecognised value stores null and so clears any earlier source filter.
                    parsed.SourceFilter = ParseSource(term.NormalizedValue);
                    break;
            }
        }

        private static FileSearchSource? ParseSource(string value)
        {
            // The value is compared exactly against the three lowercase keywords.
            switch (value)
            {
                case "local": return FileSearchSource.LocalFixed;
                case "removable": return FileSearchSource.LocalRemovable;
                case "drive": return FileSearchSource.DriveLocalMirror;
                default: return null;
            }
        }

        /// <summary>
        /// The rules are checked in order, and the first match wins: extension prefix, then short
        /// input, then a path separator.
        /// </summary>
        private static void InferIntent(ParsedFileSearchQuery parsed, string trimmed)
        {
            if (parsed.Intent != FileSearchIntent.General)
            {
                return;
            }

            if (trimmed.StartsWith(".") || trimmed.StartsWith("*."))
            {
                parsed.Intent = FileSearchIntent.ExtensionOnly;
                // Both * and . are trimmed, so "*.PDF" gives the filter pdf.
                parsed.ExtensionFilter = trimmed.TrimStart('*', '.').ToLowerInvariant();
                return;
            }

            if (trimmed.Length < 3)
            {
                // Input shorter than three characters, such as "ab", becomes ShortPrefix. This is
                // the only intent that lets the ranker apply its depth penalty.
                parsed.Intent = FileSearchIntent.ShortPrefix;
                return;
            }

            if (trimmed.IndexOf('\\') >= 0 || trimmed.IndexOf('/') >= 0)
            {
                // This sets only the intent and leaves PathFilter unset.
                parsed.Intent = FileSearchIntent.PathFragment;
            }
        }
    }
}
