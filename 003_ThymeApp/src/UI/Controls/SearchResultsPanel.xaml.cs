/*
 * Renders search result items as category-grouped rows inside ResultsContainer, with a loading
 * spinner and a no-results message as the other two states. ShowResults stores the list, resets
 * keyboard selection and calls BuildResultsUI, which emits a header per result type followed by up
 * to ten rows ordered by descending relevance. Each state change starts with ClearResults, which
 * hides both special panels, stops the spinner and removes the generated Borders. Result rows are
 * tracked in _resultBorders in display order, and both mouse clicks and the Up, Down and Return
 * keys end in ResultSelected carrying the row's SearchResultItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using ThymeApp.Services;

namespace ThymeApp.UI.Controls
{
    /// <summary>
    /// UserControl that displays search results in categorized format with animations
    /// </summary>
    public partial class SearchResultsPanel : UserControl
    {
        /// <summary>
        /// Last list passed to ShowResults; it is never null, because the constructor and
        /// ShowResults both replace null with an empty list.
        /// </summary>
        private List<SearchResultItem> _currentResults;
        /// <summary>
        /// Holds only result rows, never category headers, in the order they were added, so index 0
        /// is the most relevant row of the first category shown.
        /// </summary>
        private List<Border> _resultBorders; // For tracking UI elements for selection
        /// <summary>
        /// Index into _resultBorders; -1 means nothing is selected, and the first Up or Down from
        /// there lands on row 0 after clamping.
        /// </summary>
        private int _selectedIndex = -1; // For navigation selection

        // Events
        public event EventHandler<SearchResultSelectedEventArgs> ResultSelected;
        
        public SearchResultsPanel()
        {
            InitializeComponent();
            _currentResults = new List<SearchResultItem>();
            _resultBorders = new List<Border>();
        }

        /// <summary>
        /// Shows search results grouped by type
        /// </summary>
        public void ShowResults(List<SearchResultItem> results)
        {
            try
            {
                // A null list is treated as empty, which BuildResultsUI turns into the no-results
                // message.
                _currentResults = results ?? new List<SearchResultItem>();
                // Reset before building so an index from the previous result set cannot point at a
                // different row in the new one.
                _selectedIndex = -1; // Clear selection initially
                BuildResultsUI(_currentResults);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in ShowResults: {ex.Message}");
                ShowNoResults(); // Fallback to safe state
            }
        }

        /// <summary>
        /// Shows loading state while search is executing
        /// </summary>
        public void ShowLoading()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("ShowLoading: Showing search spinner");
                // Clearing first removes stale rows and the no-results message before the spinner
                // shows; it also stops any running spin, which StartLoadingAnimation then restarts
                // from 0 degrees.
                ClearResults();
                LoadingPanel.Visibility = Visibility.Visible;
                StartLoadingAnimation();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in ShowLoading: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Shows no results message
        /// </summary>
        public void ShowNoResults()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("ShowNoResults: Displaying no results message");
                // Clearing first leaves only the message visible; ClearResults also hides the
                // spinner and stops its animation.
                ClearResults();
                NoResultsPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in ShowNoResults: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Clears all results and resets to default state
        /// </summary>
        public void Clear()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Clear() called - resetting search results panel");
                
                // Clear results
                ClearResults();
                
                // Reset current results
                _currentResults.Clear();
                // _currentResults is the same list object ShowResults received, so the Clear call
                // above also empties the caller's list; the index reset means the next Down
                // selects the first row again.
                _selectedIndex = -1;
                
                // Force garbage collection hint
                GC.Collect(0, GCCollectionMode.Optimized);
                
                System.Diagnostics.Debug.WriteLine("Search results panel cleared successfully");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in Clear: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Performs memory cleanup operations for extended window usage
        /// </summary>
        public void PerformMemoryCleanup()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("PerformMemoryCleanup: Performing memory cleanup for search results panel");
                
                // Clear all results
                Clear();
                
                // Dispose any heavy resources
                if (ResultsContainer?.Children != null)
                {
                    foreach (UIElement child in ResultsContainer.Children)
                    {
                        if (child is Border border)
                        {
                            border.Child = null; // Release child references
                        }
                    }
                }
                
                System.Diagnostics.Debug.WriteLine("PerformMemoryCleanup completed successfully");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in PerformMemoryCleanup: {ex.Message}");
            }
        }

        #region UI Building
        private void BuildResultsUI(List<SearchResultItem> results)
        {
            // Removes the previous rows and empties _resultBorders before any new row is added, so
            // selection indices refer only to the new rows.
            ClearResults();

            // An empty list shows the no-results panel and adds no headers.
            if (!results.Any())
            {
                ShowNoResults();
                return;
            }

            try
            {
                // Group results by type in a fixed order
                var groupedResults = results.GroupBy(r => r.Type).OrderBy(g => (int)g.Key).ToList();

                // Groups come in ascending numeric order of their SearchResultType value, so the
                // category order on screen follows the enum's values, not the order of the input
                // list.
                foreach (var group in groupedResults)
                {
                    // The header count is the full group size while at most ten rows follow, e.g.
                    // a group of 14 settings shows "SETTINGS (14)" above 10 rows.
                    AddCategoryHeader(GetCategoryName(group.Key), group.Count());

                    // Add results for this category, ordered by relevance
                    var categoryResults = group.OrderByDescending(r => r.Relevance).Take(10).ToList(); // Limit per category
                    // Rows with equal relevance keep their input order, because OrderByDescending
                    // is a stable sort.
                    foreach (var result in categoryResults)
                    {
                        AddResultItem(result);
                    }
                }

                // The logged count is the input total, not the number of rows drawn after the
                // per-category limit.
                System.Diagnostics.Debug.WriteLine($"BuildResultsUI: Added {results.Count} results across {groupedResults.Count} categories");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in BuildResultsUI: {ex.Message}");
                ShowNoResults();
            }
        }
        
        /// <summary>
        /// Builds a header Border styled by the CategoryHeader resource, holding an icon and an
        /// upper-cased label; it is not added to _resultBorders, so keyboard selection skips it.
        /// </summary>
        private void AddCategoryHeader(string categoryName, int count)
        {
            var headerBorder = new Border
            {
                Style = (Style)Resources["CategoryHeader"]
            };
            
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 6, 10, 6)
            };
            
            // The icon is looked up from the display name, so GetCategoryIcon's cases must match
            // GetCategoryName's strings once lower-cased.
            var iconText = new TextBlock
            {
                Text = GetCategoryIcon(categoryName),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 183, 197)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            
            // Label plus full group size, e.g. "Page" with 3 results becomes "PAGE (3)".
            var categoryText = new TextBlock
            {
                Text = $"{categoryName.ToUpperInvariant()} ({count})",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 183, 197)),
                VerticalAlignment = VerticalAlignment.Center
            };
            
            headerPanel.Children.Add(iconText);
            headerPanel.Children.Add(categoryText);
            headerBorder.Child = headerPanel;
            
            ResultsContainer.Children.Add(headerBorder);
        }
        
        /// <summary>
        /// Builds one clickable row: a Border styled by the SearchResultItem resource, holding a
        /// three-column grid of icon, title with description, and arrow; the row is appended to
        /// both ResultsContainer and _resultBorders.
        /// </summary>
        private void AddResultItem(SearchResultItem result)
        {
            var resultBorder = new Border
            {
                Style = (Style)Resources["SearchResultItem"],
                Tag = result // Store result for click handling
            };
            
            // Add click handler
            resultBorder.MouseLeftButtonUp += OnResultItemClick;
            
            // Main content grid for icon + text layout
            var contentGrid = new Grid
            {
                Margin = new Thickness(12, 6, 12, 6)
            };
            
            // Define columns for icon and text
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) }); // Icon column
            // The star column takes whatever width the fixed icon column and the auto-sized arrow
            // leave, which is what lets the text trim with an ellipsis instead of pushing the
            // arrow out.
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Text column
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Arrow column
            
            // Left column - theme icon or fallback
            FrameworkElement iconElement;
            
            // A result with an Icon shows it as a 20x20 Image; otherwise a symbol for its Type is
            // drawn as text at the same size, so every row keeps the same layout.
            if (result.Icon != null)
            {
                // Use BitmapImage directly from result
                iconElement = new Image
                {
                    Width = 20,
                    Height = 20,
                    Source = result.Icon,
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Diagnostics.Debug.WriteLine($"AddResultItem: Using theme icon for '{result.Title}' from {result.IconPath}");
            }
            else
            {
                // Fallback to emoji
                iconElement = new TextBlock
                {
                    Text = GetFallbackIcon(result.Type),
                    FontSize = 14,
                    FontFamily = new FontFamily("Segoe UI Symbol"),
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 183, 197)),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 20,
                    Height = 20,
                    TextAlignment = TextAlignment.Center
                };
                System.Diagnostics.Debug.WriteLine($"AddResultItem: Using fallback icon for '{result.Title}' (type: {result.Type})");
            }
            
            Grid.SetColumn(iconElement, 0);
            
            // Middle column - title and description stacked vertically
            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 8, 8, 8)
            };
            
            var titleText = new TextBlock
            {
                Text = result.Title,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Colors.White),
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 16
            };
            
            // Location and Description are joined with a bullet; a null on either side leaves only
            // an empty segment next to the bullet, because interpolation writes null as empty
            // text.
            var descriptionText = new TextBlock
            {
                Text = $"{result.Location} • {result.Description}",
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 242, 127)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
                LineHeight = 14
            };
            
            textPanel.Children.Add(titleText);
            textPanel.Children.Add(descriptionText);
            
            Grid.SetColumn(textPanel, 1);
            
            // Right column - arrow for navigation hint
            var arrowText = new TextBlock
            {
                Text = "›",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 183, 197)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(arrowText, 2);
            
            contentGrid.Children.Add(iconElement);
            contentGrid.Children.Add(textPanel);
            contentGrid.Children.Add(arrowText);
            
            resultBorder.Child = contentGrid;
            
            ResultsContainer.Children.Add(resultBorder);
            // Added in the same order as ResultsContainer, so _selectedIndex maps onto the visible
            // rows from top to bottom, headers excluded.
            _resultBorders.Add(resultBorder); // Track for selection
        }
        #endregion
        
        #region Helper Methods
        /// <summary>
        /// Returns the panel to an empty base state: both special panels hidden, the spinner
        /// stopped, generated Borders removed and _resultBorders emptied; _selectedIndex is left
        /// for the callers that reset it.
        /// </summary>
        private void ClearResults()
        {
            // Hide special panels
            NoResultsPanel.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Collapsed;
            StopLoadingAnimation();
            
            // Remove all result items, headers (but keep special panels)
            var itemsToRemove = ResultsContainer.Children
                .OfType<Border>()
                .Where(b => b != NoResultsPanel.Parent && b != LoadingPanel.Parent)
                .ToList();
                
            // The filter keeps any Border that is the direct parent of NoResultsPanel or
            // LoadingPanel, so those panels can be shown again by Visibility alone; the list is
            // built first because removing from Children while enumerating it would throw.
            foreach (var item in itemsToRemove)
            {
                ResultsContainer.Children.Remove(item);
            }
            
            _resultBorders.Clear();
        }
        
        /// <summary>
        /// Maps a type to its header label; values not listed fall into "Other", the same label as
        /// Other itself, so both share one header text and icon.
        /// </summary>
        private string GetCategoryName(SearchResultType type)
        {
            switch (type)
            {
                case SearchResultType.Page:
                    return "Page";
                case SearchResultType.Section:
                    return "Sections";
                case SearchResultType.Setting:
                    return "Settings";
                case SearchResultType.Other:
                    return "Other";
                default:
                    return "Other";
            }
        }
        
        /// <summary>
        /// Case-insensitive match on the label from GetCategoryName; any label not listed gets a
        /// bullet.
        /// </summary>
        private string GetCategoryIcon(string categoryName)
        {
            switch (categoryName.ToLowerInvariant())
            {
                case "page":
                    return "📄";
                case "sections":
                    return "📂";
                case "settings":
                    return "⚙️";
                case "other":
                    return "🔧";
                default:
                    return "•";
            }
        }
        
        /// <summary>
        /// Same symbols as GetCategoryIcon but keyed by type, used for rows that have no Icon.
        /// </summary>
        private string GetFallbackIcon(SearchResultType resultType)
        {
            switch (resultType)
            {
                case SearchResultType.Page:
                    return "📄";
                case SearchResultType.Section:
                    return "📂";
                case SearchResultType.Setting:
                    return "⚙️";
                case SearchResultType.Other:
                    return "🔧";
                default:
                    return "•";
            }
        }
        
        /// <summary>
        /// Spins LoadingRotateTransform from 0 to 360 degrees once per second, repeating until
        /// StopLoadingAnimation removes it.
        /// </summary>
        private void StartLoadingAnimation()
        {
            // Simple rotation animation for the loading spinner
            var rotationAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            
            LoadingRotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation);
        }
        
        private void StopLoadingAnimation()
        {
            // Passing null removes the animation, so the angle falls back to its base value.
            LoadingRotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
        }
        #endregion
        
        #region Event Handlers
        /// <summary>
        /// Fires on left-button release over a row; the result comes from the Tag that
        /// AddResultItem set on the Border.
        /// </summary>
        private void OnResultItemClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border && border.Tag is SearchResultItem result)
                {
                    System.Diagnostics.Debug.WriteLine($"OnResultItemClick: {result.Title}");
                    ResultSelected?.Invoke(this, new SearchResultSelectedEventArgs(result));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in OnResultItemClick: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Up and Down move the selection and Return raises ResultSelected for it; these keys are
        /// marked handled so they go no further, and every other key passes through untouched.
        /// </summary>
        private void OnResultsContainerKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Up:
                        MoveSelection(-1);
                        e.Handled = true;
                        break;
                    case Key.Down:
                        MoveSelection(1);
                        e.Handled = true;
                        break;
                    case Key.Return:
                        ExecuteSelectedResult();
                        e.Handled = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR in OnResultsContainerKeyDown: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds the direction, then clamps to the row range, so moves stop at the ends instead of
        /// wrapping: with 3 rows, Down from 2 gives 3, clamped to 2; Up from -1 gives -2, clamped
        /// to 0. With no rows the index is left unchanged.
        /// </summary>
        private void MoveSelection(int direction)
        {
            if (!_resultBorders.Any()) return;
            
            // Clear previous selection
            ClearSelection();
            
            // Update selection index
            _selectedIndex += direction;
            _selectedIndex = Math.Max(0, Math.Min(_selectedIndex, _resultBorders.Count - 1));
            
            // Apply new selection
            ApplySelection(_selectedIndex);
        }
        
        private void ClearSelection()
        {
            foreach (var border in _resultBorders)
            {
                border.Tag = border.Tag is SearchResultItem result ? result : null;
            }
        }
        
        /// <summary>
        /// Scrolls the chosen row into view; the selection itself is recorded only in
        /// _selectedIndex, not on the Border.
        /// </summary>
        private void ApplySelection(int index)
        {
            if (index >= 0 && index < _resultBorders.Count)
            {
                var border = _resultBorders[index];
                border.BringIntoView();
                System.Diagnostics.Debug.WriteLine($"Selected result at index {index}: {border.Tag}");
            }
        }
        
        /// <summary>
        /// Does nothing while nothing is selected (-1), or when the index is out of range because
        /// ShowLoading or ShowNoResults emptied the rows without resetting it; otherwise raises the
        /// same event a mouse click does.
        /// </summary>
        private void ExecuteSelectedResult()
        {
            if (_selectedIndex >= 0 && _selectedIndex < _resultBorders.Count)
            {
                var border = _resultBorders[_selectedIndex];
                if (border.Tag is SearchResultItem result)
                {
                    System.Diagnostics.Debug.WriteLine($"Executing selected result: {result.Title}");
                    ResultSelected?.Invoke(this, new SearchResultSelectedEventArgs(result));
                }
            }
        }
        #endregion
    }
    
    /// <summary>
    /// Event arguments for result selection
    /// </summary>
    public class SearchResultSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// The SearchResultItem of the row that was clicked or chosen with Return.
        /// </summary>
        public SearchResultItem Result { get; }
        
        public SearchResultSelectedEventArgs(SearchResultItem result)
        {
            Result = result;
        }
    }
}
