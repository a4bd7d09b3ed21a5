/*
 * Holds the data for one searchable item, keyed by Id. The index counts records by IsAvailable,
 * groups them by Source and VolumeOrAccountId, and compares most fields to detect changes.
 */
using System;

namespace ThymeApp
{
    public class FileSearchRecord
    {
        /// <summary>
        /// The index key, compared ignoring case; records with a null or empty Id are skipped.
        /// </summary>
        public string Id { get; set; }

        public string FullPath { get; set; }

        public string DisplayName { get; set; }

        public string ParentPath { get; set; }

        public string Extension { get; set; }

        public string NormalizedName { get; set; }
        public string NormalizedPath { get; set; }
        public string Tokens { get; set; }

        public FileSearchItemType ItemType { get; set; }
        public FileSearchSource Source { get; set; }

        public bool IsAvailable { get; set; }

        public long SizeBytes { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public DateTime CreatedUtc { get; set; }

        public string VolumeOrAccountId { get; set; }

        public string DriveResourceId { get; set; }
    }
}
