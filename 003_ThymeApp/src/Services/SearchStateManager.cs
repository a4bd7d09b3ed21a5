namespace ThymeApp.Services
{
    /// <summary>
    /// Manages search state transitions and prevents unwanted state changes.
    /// </summary>
    public class SearchStateManager
    {
        private bool _isSearchMode = false;
        private bool _isTransitioning = false;
        private string _lastSearchText;

        public bool IsSearchMode => _isSearchMode;
        public bool IsTransitioning => _isTransitioning;
        public string LastSearchText => _lastSearchText;

        /// <summary>
        /// Determines if a search text change should be ignored.
        /// Prevents infinite loops from programmatic changes.
        /// </summary>
        public bool ShouldIgnoreSearchTextChange(string searchText)
        {
            // Text equal to the last recorded value is ignored, so UpdateState must run after each
            // handled change or every repeat of the same text is processed again. While
            // transitioning, every change is ignored, whatever its text.
            return _isTransitioning || searchText == _lastSearchText;
        }

        /// <summary>
        /// Determines if a search text value is valid for search mode.
        /// </summary>
        public bool IsValidSearchQuery(string searchText)
        {
            // The whitespace check comes first, so null never reaches Length. At least two
            // characters are needed: "a" is rejected and "ab" accepted, while "  " fails the
            // whitespace check despite its length.
            return !string.IsNullOrWhiteSpace(searchText) && searchText.Length >= 2;
        }

        /// <summary>
        /// Determines what transition should occur based on search text.
        /// </summary>
        public SearchModeTransition DetermineTransition(string searchText)
        {
            bool shouldBeSearching = IsValidSearchQuery(searchText);
            
            if (!_isSearchMode && shouldBeSearching)
            {
                return SearchModeTransition.EnterSearchMode;
            }
            else if (_isSearchMode && !shouldBeSearching)
            {
                return SearchModeTransition.ExitSearchMode;
            }
            else if (_isSearchMode && shouldBeSearching)
            {
                return SearchModeTransition.UpdateSearchResults;
            }
            else
            {
                // Not in search mode and the query is too short (empty, whitespace or one
                // character), so the text only filters navigation.
                return SearchModeTransition.FilterNavigation;
            }
        }

        /// <summary>
        /// Updates state after processing a search text change.
        /// </summary>
        public void UpdateState(string searchText, bool isSearchMode)
        {
            // Only this method records the last text. DetermineTransition does not change state,
            // so callers must report the mode they actually ended in.
            _lastSearchText = searchText;
            _isSearchMode = isSearchMode;
        }

        /// <summary>
        /// Sets whether state transitions are in progress.
        /// </summary>
        public void SetTransitioning(bool isTransitioning)
        {
            _isTransitioning = isTransitioning;
        }

        /// <summary>
        /// Resets search state to initial conditions.
        /// </summary>
        public void Reset()
        {
            _isSearchMode = false;
            _isTransitioning = false;
            // Reset stores an empty string, not null, so a later null text no longer counts as
            // unchanged, while an empty text does.
            _lastSearchText = "";
        }

        /// <summary>
        /// Forces search mode state (for external state changes).
        /// </summary>
        public void ForceSearchMode(bool isSearchMode)
        {
            // Leaves the last text as it is, so the next change with the same text is still
            // ignored.
            _isSearchMode = isSearchMode;
        }
    }

    /// <summary>
    /// What a change of the search text leads to; see SearchStateManager.DetermineTransition.
    /// </summary>
    public enum SearchModeTransition
    {
        EnterSearchMode,
        ExitSearchMode,
        UpdateSearchResults,
        FilterNavigation
    }
}
