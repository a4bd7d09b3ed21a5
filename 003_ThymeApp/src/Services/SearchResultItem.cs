using System;
using System.Windows.Media.Imaging;

namespace ThymeApp.Services
{
    /// <summary>
    /// Type of search result that can be displayed in the Timeline
    /// </summary>
    public enum SearchResultType
    {
        /// <summary>
        /// Regular Reaction (App, Calculator, Preference, etc.)
        /// </summary>
        Reaction,

        /// <summary>
        /// Clipboard history item (text or image)
        /// </summary>
        ClipboardHistory,

        /// <summary>
        /// File from file index
        /// </summary>
        File,

        /// <summary>
        /// Browser bookmark
        /// </summary>
        Bookmark,

        /// <summary>
        /// Control panel page (a tab or a reaction's page)
        /// </summary>
        Page,

        /// <summary>
        /// Section of a control panel page
        /// </summary>
        Section,

        /// <summary>
        /// One setting on a page
        /// </summary>
        Setting,

        /// <summary>
        /// Any other control (buttons, lists)
        /// </summary>
        Other
    }

    /// <summary>
    /// Represents a search result item that can be displayed in the Timeline
    /// </summary>
    public class SearchResultItem
    {
        /// <summary>
        /// Title of the result
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Description or subtext
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Location or path (displayed under description in italics)
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Type of result
        /// </summary>
        public SearchResultType Type { get; set; }

        /// <summary>
        /// Navigation target (e.g., "renderedText;5" for clipboard item ID 5)
        /// </summary>
        public string NavigationTarget { get; set; }

        /// <summary>
        /// Highlight target if applicable (e.g., "file;3" for file with id 3)
        /// </summary>
        public string HighlightTarget { get; set; }

        /// <summary>
        /// Icon to display (optional, can be null)
        /// </summary>
        public BitmapImage Icon { get; set; }

        /// <summary>
        /// Name of the local image the icon was loaded from (optional, can be null)
        /// </summary>
        public string IconPath { get; set; }

        /// <summary>
        /// Relevance score for sorting (higher = more relevant)
        /// </summary>
        public int Relevance { get; set; }

        /// <summary>
        /// Leaves every property at its default: strings and Icon are null and Relevance is 0, so
        /// consumers must handle a null Title or Description and a missing icon.
        /// </summary>
        public SearchResultItem()
        {
        }
    }
}
