/*
 * Plain data types shared by the search code: the user's query with its defaults,
 * keyword-to-folder mappings that raise change notifications, ranked results, record batches and
 * chunks, index status, and single parsed terms. The parser reads a query string and builds
 * FileSearchTerm objects. The ranker reads MaxResults, SortMode and SortAscending from
 * FileSearchQuery and builds each FileSearchResult. Every list property is created empty by its
 * constructor, so readers can add to it or loop over it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ThymeApp
{
    public class FileSearchQuery
    {
        public string Text { get; set; }
        public int MaxResults { get; set; }
        public bool FoldersOnly { get; set; }
        public bool SearchWholeWords { get; set; }
        public bool SortAscending { get; set; }
        public FileSearchSortMode SortMode { get; set; }
        public IList<string> ExcludeFilters { get; set; }
        public IList<string> IgnoredPaths { get; set; }
        public IList<CustomPathData> CustomPaths { get; set; }

        /// <summary>
        /// The defaults give a usable query with no setup. The ranker clamps MaxResults with
        /// Math.Max(1, ...), so a value of 0 or below still yields at most one result.
        /// </summary>
        public FileSearchQuery()
        {
            Text = string.Empty;
            MaxResults = 15;
            // The ranker's default sort branch handles this mode and also any unlisted mode value.
            SortMode = FileSearchSortMode.ByLastModifiedDate;
            ExcludeFilters = new List<string>();
            IgnoredPaths = new List<string>();
            CustomPaths = new List<CustomPathData>();
        }
    }

    /// <summary>
    /// A query whose first word is Keyword searches only under CustomPath.
    /// </summary>
    [Serializable]
    public class CustomPathData : IObservableItem
    {
        private string keyword;
        private string customPath;

        public string Keyword
        {
            get => keyword;
            // The notification fires only when the string actually differs, so assigning the same
            // value again raises nothing.
            set { if (keyword != value) { keyword = value; OnPropertyChanged(nameof(Keyword)); } }
        }

        public string CustomPath
        {
            get => customPath;
            set { if (customPath != value) { customPath = value; OnPropertyChanged(nameof(CustomPath)); } }
        }

        public CustomPathData()
        {
        }

        /// <summary>
        /// This constructor writes the backing fields directly, so no change notification is raised
        /// while the object is being built.
        /// </summary>
        public CustomPathData(string keyword, string customPath)
        {
            this.keyword = keyword;
            this.customPath = customPath;
        }
    }

    public class FileSearchResult
    {
        public string FullPath { get; set; }
        public string DisplayName { get; set; }
        public string ParentPath { get; set; }
        public string Extension { get; set; }
        public FileSearchItemType ItemType { get; set; }
        public FileSearchSource Source { get; set; }
        public bool IsAvailable { get; set; }
        /// <summary>
        /// The ranker sets this only when Source is DriveCloudOnly.
        /// </summary>
        public bool IsCloudOnly { get; set; }
        public long SizeBytes { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public string DriveAccountKey { get; set; }
        public string DriveResourceId { get; set; }
        /// <summary>
        /// The ranker stores its clamped score here, so the value is greater than 0 and at most 1.
        /// </summary>
        public double Score { get; set; }
    }

    public class FileSearchRecordBatch
    {
        public FileSearchSource Source { get; set; }
        public FileSearchCapability Capability { get; set; }
        public string ScopeId { get; set; }
        public string Name { get; set; }
        public IList<FileSearchRecord> Records { get; set; }
        public DateTime CompletedUtc { get; set; }

        /// <summary>
        /// CompletedUtc defaults to the time of construction; a producer can overwrite it.
        /// </summary>
        public FileSearchRecordBatch()
        {
            Records = new List<FileSearchRecord>();
            CompletedUtc = DateTime.UtcNow;
        }
    }

    public class FileSearchRecordChunk
    {
        public FileSearchSource Source { get; set; }
        public FileSearchCapability Capability { get; set; }
        public string ScopeId { get; set; }
        public string Name { get; set; }
        public IList<FileSearchRecord> Records { get; set; }
        public bool Completed { get; set; }
        public DateTime CompletedUtc { get; set; }

        /// <summary>
        /// Same defaults as the batch: an empty record list and the time of construction.
        /// </summary>
        public FileSearchRecordChunk()
        {
            Records = new List<FileSearchRecord>();
            CompletedUtc = DateTime.UtcNow;
        }
    }

    public class FileSearchSourceStatus
    {
        public string Name { get; set; }
        public FileSearchCapability Capability { get; set; }
        public int IndexedItems { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public bool IsIndexing { get; set; }
        public string Message { get; set; }
    }

    public class FileSearchStatus
    {
        public int IndexedItems { get; set; }
        public int AvailableItems { get; set; }
        public bool IsIndexing { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public string Message { get; set; }
        public IList<FileSearchSourceStatus> Sources { get; set; }

        public FileSearchStatus()
        {
            // This text stays until a caller replaces it.
            Message = "Index not started";
            Sources = new List<FileSearchSourceStatus>();
        }
    }

    /// <summary>
    /// The parser builds these. Field holds a lowercased name or null, and Regex is set only for
    /// the Regex and Wildcard kinds.
    /// </summary>
    public class FileSearchTerm
    {
        public FileSearchBooleanOperator Operator { get; set; }
        public FileSearchTermKind Kind { get; set; }
        public string Field { get; set; }
        public string RawValue { get; set; }
        public string NormalizedValue { get; set; }
        public Regex Regex { get; set; }
    }
}
