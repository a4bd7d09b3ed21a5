/*
 * Builds a ReplyMetadata card model from an RReply. It first copies the reply's own title, subtext
 * and icon. If the reply has an Owner, it then adds the Owner's names, focus functions and
 * magnified text. Last, it branches on the Owner's internal name to fill type-specific fields and
 * AdditionalProperties entries. Each call into the Owner has its own try/catch, so one failing
 * call leaves the other fields filled. The size and relative-date formatters are public, and
 * ReplyMetadata.FormattedCreationDate calls the date formatter directly.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ThymeApp.Services
{
    /// <summary>
    /// Extracts metadata from RReply objects for UI post-it cards
    /// Provides a clean separation of concerns between data extraction and UI rendering
    /// </summary>
    public static class MetadataExtractor
    {
        /// <summary>
        /// Extracts metadata from an RReply for display in post-it cards
        /// </summary>
        /// <param name="reply">The RReply to extract metadata from</param>
        /// <returns>ReplyMetadata object with all extracted information</returns>
        public static ReplyMetadata ExtractMetadata(RReply reply)
        {
            // A null reply yields null, not an empty card, so callers must check the result before
            // binding it.
            if (reply == null)
                return null;

            // The ReplyMetadata constructor already sets strings to empty and creates empty
            // collections, so any field not reached before an exception keeps those defaults.
            var metadata = new ReplyMetadata();

            // An exception anywhere below is logged, and the partly filled object is still
            // returned.
            try
            {
                // Base RReply properties
                metadata.Title = reply.title ?? string.Empty;
                metadata.SubText = reply.subText ?? string.Empty;
                metadata.Icon = reply.icon;

                // Reaction reference
                if (reply.Owner != null)
                {
                    metadata.ReactionName = reply.Owner.DisplayName ?? string.Empty;
                    metadata.ReactionDescription = reply.Owner.DisplayDescription ?? string.Empty;
                    metadata.ReactionInternalName = reply.Owner.InternalName ?? string.Empty;

                    // Extract focus functions (non-destructive)
                    try
                    {
                        // Focus receives the reply itself. A null result becomes an empty list, so
                        // HasFocusFunctions reads false instead of a null list reaching the UI.
                        var focusFunctions = reply.Owner.Focus(reply);
                        metadata.FocusFunctions = focusFunctions ?? new List<RFocusFunction>();
                    }
                    catch (Exception ex)
                    {
                        // A failure in Focus does not stop the Magnify call or the type-specific
                        // extraction that follow.
                        Log.Exception(ex, "Error extracting focus functions");
                        metadata.FocusFunctions = new List<RFocusFunction>();
                    }

                    // Magnified text
                    try
                    {
                        // MagnifiedText must be set here, before ExtractTypeSpecificMetadata runs,
                        // because the calculator branch reads it from the metadata object.
                        var magnified = reply.Owner.Magnify(reply);
                        metadata.MagnifiedText = magnified ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "Error extracting magnified text");
                        metadata.MagnifiedText = string.Empty;
                    }
                }
                else
                {
                    // These explicit values match the constructor defaults, so a reply without an
                    // Owner gets an empty action list and no magnified text.
                    metadata.FocusFunctions = new List<RFocusFunction>();
                    metadata.MagnifiedText = string.Empty;
                }

                // Extract additional metadata based on Reaction type
                ExtractTypeSpecificMetadata(reply, metadata);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error extracting metadata from RReply");
            }

            return metadata;
        }

        /// <summary>
        /// Extracts type-specific metadata based on the Reaction that created the reply
        /// </summary>
        private static void ExtractTypeSpecificMetadata(RReply reply, ReplyMetadata metadata)
        {
            if (reply.Owner == null)
                return;

            // The comparisons are exact and case-sensitive, and the first match returns. A null or
            // unknown internal name adds nothing beyond the base fields.
            string internalName = reply.Owner.InternalName;

            // Clipboard items
            if (internalName == "clipboard")
            {
                ExtractClipboardMetadata(reply, metadata);
                return;
            }

            // Calculator results
            if (internalName == "calculator")
            {
                ExtractCalculatorMetadata(reply, metadata);
                return;
            }

            // URLs
            if (internalName == "openurl")
            {
                ExtractUrlMetadata(reply, metadata);
                return;
            }

            // Files
            if (internalName == "filebrowser")
            {
                ExtractFileMetadata(reply, metadata);
                return;
            }
        }

        /// <summary>
        /// Extracts clipboard-specific metadata
        /// </summary>
        private static void ExtractClipboardMetadata(RReply reply, ReplyMetadata metadata)
        {
            // Check if the tag is a ReactionClipboardHistoryItem
            if (reply.Tag is ReactionClipboardHistoryItem clipboardItem)
            {
                metadata.ContentType = clipboardItem.contentType;
                metadata.CreationDate = clipboardItem.creationDate;
                metadata.IsPinned = clipboardItem.isPinned;

                // The three common fields above are set for every clipboard item. A content type
                // not handled by this switch adds nothing more.
                switch (clipboardItem.contentType)
                {
                    case ClipboardContentType.Text:
                        // Text items show their length
                        if (!string.IsNullOrEmpty(clipboardItem.value))
                        {
                            // Length counts UTF-16 characters of the stored value, so a
                            // five-letter word gives "5 characters". An empty value adds no entry.
                            metadata.AdditionalProperties["Length"] = $"{clipboardItem.value.Length} characters";
                        }
                        break;

                    case ClipboardContentType.Image:
                        // Image items show thumbnail
                        if (clipboardItem.ImageData != null)
                        {
                            metadata.ImagePreview = clipboardItem.ImageData;
                            // Pixel dimensions are used, so a 1920 by 1080 bitmap shows as
                            // "1920x1080".
                            metadata.AdditionalProperties["Dimensions"] = $"{clipboardItem.ImageData.PixelWidth}x{clipboardItem.ImageData.PixelHeight}";
                        }
                        if (!string.IsNullOrEmpty(clipboardItem.sourceFileName))
                        {
                            metadata.AdditionalProperties["Source"] = clipboardItem.sourceFileName;
                        }
                        break;

                    case ClipboardContentType.File:
                        // File items show file info
                        metadata.FilePath = clipboardItem.filePath;
                        // The file can change or become unreadable between this existence check
                        // and the FileInfo reads, which is why those reads sit in their own try.
                        if (!string.IsNullOrEmpty(clipboardItem.filePath) && File.Exists(clipboardItem.filePath))
                        {
                            try
                            {
                                var fileInfo = new FileInfo(clipboardItem.filePath);
                                metadata.AdditionalProperties["Size"] = FormatFileSize(fileInfo.Length);
                                metadata.AdditionalProperties["Modified"] = FormatRelativeDate(fileInfo.LastWriteTime);
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex, "Error reading file info for clipboard item");
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Extracts calculator-specific metadata
        /// </summary>
        private static void ExtractCalculatorMetadata(RReply reply, ReplyMetadata metadata)
        {
            // Calculator magnified text shows the expression
            // Already extracted in base metadata extraction
            if (!string.IsNullOrEmpty(metadata.MagnifiedText))
            {
                // Expression simply repeats the magnified text. If Magnify failed or returned
                // null, MagnifiedText is empty and no entry is added.
                metadata.AdditionalProperties["Expression"] = metadata.MagnifiedText;
            }
        }

        /// <summary>
        /// Extracts URL-specific metadata
        /// </summary>
        private static void ExtractUrlMetadata(RReply reply, ReplyMetadata metadata)
        {
            // URL payload is read as a string
            string url = reply.payload as string;
            // A payload that is not a string becomes null through the as cast, and no URL entry is
            // added.
            if (url != null && !string.IsNullOrEmpty(url))
            {
                metadata.AdditionalProperties["URL"] = url;
            }
        }

        /// <summary>
        /// Extracts file-specific metadata
        /// </summary>
        private static void ExtractFileMetadata(RReply reply, ReplyMetadata metadata)
        {
            // File payload is read as a string (path)
            string filePath = reply.payload as string;
            // A non-string payload, an empty path or a missing file leaves the metadata unchanged,
            // including FilePath.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    var fileInfo = new FileInfo(filePath);
                    
                    metadata.FilePath = filePath;
                    metadata.AdditionalProperties["Full Path"] = filePath;
                    metadata.AdditionalProperties["Size"] = FormatFileSize(fileInfo.Length);
                    metadata.AdditionalProperties["Modified"] = FormatRelativeDate(fileInfo.LastWriteTime);
                    // The extension is upper-cased and its dot removed, so ".txt" becomes "TXT". A
                    // file without an extension gives an empty Type.
                    metadata.AdditionalProperties["Type"] = fileInfo.Extension.ToUpper().TrimStart('.');
                    metadata.AdditionalProperties["Directory"] = fileInfo.DirectoryName;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Error reading file info");
                }
            }
        }

        /// <summary>
        /// Formats file size in human-readable format
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            // Thresholds use binary multiples of 1024. For example, 1536 bytes gives "1.5 KB" and
            // 1048576 bytes gives "1.0 MB". Zero or negative input falls into this first branch.
            // The decimal separator follows the current culture.
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:0.0} KB";
            if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024.0):0.0} MB";
            // Everything from 1 GiB up ends here, so 5368709120 bytes gives "5.0 GB".
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.0} GB";
        }

        /// <summary>
        /// Formats a date as relative time (e.g., "2 hours ago")
        /// </summary>
        public static string FormatRelativeDate(DateTime date)
        {
            // The difference is taken against local DateTime.Now, so the input should be local
            // time. A future date gives a negative span and reads "Just now".
            var timeSpan = DateTime.Now - date;

            if (timeSpan.TotalSeconds < 60)
                return "Just now";
            if (timeSpan.TotalMinutes < 60)
            {
                // Casting truncates, so 119 seconds gives 1 minute and the singular "1 minute
                // ago".
                int minutes = (int)timeSpan.TotalMinutes;
                return $"{minutes} minute{(minutes == 1 ? "" : "s")} ago";
            }
            if (timeSpan.TotalHours < 24)
            {
                int hours = (int)timeSpan.TotalHours;
                return $"{hours} hour{(hours == 1 ? "" : "s")} ago";
            }
            // Any age from 24 to under 48 hours reads "Yesterday", whatever the calendar day.
            if (timeSpan.TotalDays < 2)
                return "Yesterday";
            // The day count is truncated, so 3.9 days reads "3 days ago".
            if (timeSpan.TotalDays < 7)
                return $"{(int)timeSpan.TotalDays} days ago";

            // Dates a week old or more show as an abbreviated month name, a two-digit day and a
            // four-digit year, using the current culture's month names.
            return date.ToString("MMM dd, yyyy");
        }
    }
}
