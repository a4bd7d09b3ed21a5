using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ThymeApp.Services
{
    /// <summary>
    /// Extracted metadata from RReply for UI display in post-it cards
    /// Contains all user-viewable information from the RReply object
    /// </summary>
    public class ReplyMetadata
    {
        /// <summary>
        /// Strings and collections start empty rather than null, so a card can bind to an object
        /// even when extraction stopped early. Icon, ImagePreview, FilePath, CreationDate and
        /// ContentType stay null until a matching reply sets them.
        /// </summary>
        public ReplyMetadata()
        {
            Title = string.Empty;
            SubText = string.Empty;
            ReactionName = string.Empty;
            ReactionDescription = string.Empty;
            ReactionInternalName = string.Empty;
            MagnifiedText = string.Empty;
            FocusFunctions = new List<RFocusFunction>();
            AdditionalProperties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Main title to display in the card
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Secondary descriptive text
        /// </summary>
        public string SubText { get; set; }

        /// <summary>
        /// Icon to display in the card
        /// </summary>
        public ImageSource Icon { get; set; }

        /// <summary>
        /// Display name of the Reaction that generated this reply
        /// </summary>
        public string ReactionName { get; set; }

        /// <summary>
        /// Description of the Reaction (optional)
        /// </summary>
        public string ReactionDescription { get; set; }

        /// <summary>
        /// Internal name of the Reaction for programmatic identification
        /// </summary>
        public string ReactionInternalName { get; set; }

        /// <summary>
        /// List of contextual functions available for this reply
        /// These are the action buttons that should be shown in the card
        /// </summary>
        public List<RFocusFunction> FocusFunctions { get; set; }

        /// <summary>
        /// Indicates if there are any focus functions available
        /// </summary>
        public bool HasFocusFunctions => FocusFunctions != null && FocusFunctions.Count > 0;

        /// <summary>
        /// Magnified text for enhanced context display (calculator result, etc.)
        /// </summary>
        public string MagnifiedText { get; set; }

        /// <summary>
        /// Indicates if magnified text is available
        /// </summary>
        public bool HasMagnifiedText => !string.IsNullOrWhiteSpace(MagnifiedText);

        /// <summary>
        /// Additional metadata specific to the Reaction type
        /// Example: For clipboard items, this could include content type, creation date, etc.
        /// </summary>
        public Dictionary<string, string> AdditionalProperties { get; set; }

        /// <summary>
        /// Indicates if there are additional properties to display
        /// </summary>
        public bool HasAdditionalProperties => AdditionalProperties != null && AdditionalProperties.Count > 0;

        /// <summary>
        /// Creation date/time (for clipboard items and files)
        /// </summary>
        public DateTime? CreationDate { get; set; }

        /// <summary>
        /// Content type (for clipboard items)
        /// </summary>
        public ClipboardContentType? ContentType { get; set; }

        /// <summary>
        /// File path (for clipboard items that are files)
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Pinned status (for clipboard items)
        /// </summary>
        public bool IsPinned { get; set; }

        /// <summary>
        /// Thumbnail or preview image (for clipboard image items)
        /// </summary>
        public BitmapSource ImagePreview { get; set; }

        /// <summary>
        /// Indicates if there's an image preview available
        /// </summary>
        public bool HasImagePreview => ImagePreview != null;

        /// <summary>
        /// Indicates if there's additional context to show (non-empty subText)
        /// </summary>
        public bool HasDescription => !string.IsNullOrWhiteSpace(SubText);

        /// <summary>
        /// Indicates if there's a file path associated with this reply
        /// </summary>
        public bool HasFilePath => !string.IsNullOrWhiteSpace(FilePath);

        /// <summary>
        /// Indicates if there's a creation date
        /// </summary>
        public bool HasCreationDate => CreationDate.HasValue;

        /// <summary>
        /// Formatted creation date for display
        /// </summary>
        public string FormattedCreationDate
        {
            get
            {
                // Clipboard items are the only source that sets CreationDate, so all other cards
                // get an empty string here.
                if (!CreationDate.HasValue)
                    return string.Empty;

                // Computed on every read against the current time, so a bound value does not
                // refresh by itself. "5 minutes ago" stays as it is until the binding is read
                // again.
                return MetadataExtractor.FormatRelativeDate(CreationDate.Value);
            }
        }

        /// <summary>
        /// Human-readable content type display
        /// </summary>
        public string ContentTypeDisplay
        {
            get
            {
                if (!ContentType.HasValue)
                    return string.Empty;

                // Shows the raw enum member name, for example "Text" or "Image", without
                // localisation.
                return ContentType.Value.ToString();
            }
        }

        /// <summary>
        /// Debug string representation
        /// </summary>
        public override string ToString()
        {
            // Title and ReactionName are never null after the constructor runs, but a caller can
            // still assign null to them through the setters.
            return $"ReplyMetadata: {Title} ({ReactionName})";
        }
    }
}
