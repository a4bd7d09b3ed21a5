/*
 * Describes one search request: text to search, text to display, an optional hint and whether to
 * keep it in history. A query can instead target a reply to focus, which makes it a focus query
 * with no search text. IsEquivalentTo compares two queries by whichever identity applies.
 */
using System;
using ThymeApp.UI;

namespace ThymeApp
{
    public class ThymeQuery
    {
        private ThymeUI.Hint _hint = null;
        public string TextToSearch { get; set; }
        public ThymeUI.Hint CurrentHint
        {
            get
            {
                if (_hint != null)
                {
                    // A hint whose reaction is missing or inactive reads as null, though the field
                    // still holds it.
                    if (_hint.reaction == null || !_hint.reaction.IsActive)
                        return null;
                }
                return _hint;
            }
            set
            {
                // Null and hints whose text equals TextToSearch are ignored, so this setter never
                // clears a hint. The constructors set TextToSearch first so this check sees the
                // query text.
                if (value != null && value.text != TextToSearch)
                    _hint = value;
            }
        }
        public string TextToShow { get; set; }
        public bool SaveHistory { get; set; }
        public bool ForceAvoidSpaceAtTheEnd { get; set; } = false;
        public bool IsAFocusQuery => ReplyToFocus != null;
        public RReply ReplyToFocus { get; } = null;
        public ThymeQuery(string text, ThymeUI.Hint hint = null, bool saveHistory = false)
        {
            TextToSearch = text;
            CurrentHint = hint;
            TextToShow = text;
            ReplyToFocus = null;
            SaveHistory = saveHistory;
        }
        public ThymeQuery(string textToSearch, string textToShow, ThymeUI.Hint hint = null, bool saveHistory = false)
        {
            TextToSearch = textToSearch;
            CurrentHint = hint;
            TextToShow = textToShow;
            ReplyToFocus = null;
            SaveHistory = saveHistory;
        }
        public ThymeQuery(RReply replyToFocus, bool saveHistory = true)
        {
            TextToSearch = null;
            CurrentHint = null;
            TextToShow = replyToFocus.title;
            ReplyToFocus = replyToFocus;
            SaveHistory = saveHistory;
        }

        public bool IsEquivalentTo(ThymeQuery other)
        {
            if (IsAFocusQuery)
                return ReplyToFocus == other.ReplyToFocus;
            // Without a hint, this query matches on text alone, whatever hint the other carries.
            return Utils.StringEquals(TextToSearch, other.TextToSearch, true, true) && (CurrentHint == null || CurrentHint == other.CurrentHint || CurrentHint.CompareTo(other.CurrentHint) == 0);
        }
        public override string ToString()
        {
            return TextToShow;
        }
    }
}
