/*
 * Shows the calculator result for the current query and keeps a short, clickable history of past
 * calculations. UpdateFromReplies picks the reply owned by the calculator, shows its title and
 * records it with the current input string. Function buttons and history clicks write back into
 * that same shared input string. History is kept newest first in a list, and UpdateHistoryDisplay
 * rebuilds it into grids after every change. Each handler catches and logs its own exceptions
 * rather than letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ThymeApp.UI
{
    // History item model
    public class CalculatorHistoryItem
    {
        public string Expression { get; set; }
        public string Result { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public partial class CalculatorPanel : UserControl
    {
        /// <summary>
        /// The newest entry sits at index 0, and AddToHistory caps the list at MaxHistoryItems.
        /// </summary>
        private List<CalculatorHistoryItem> history = new List<CalculatorHistoryItem>();
        private const int MaxHistoryItems = 10;
        
        // History item styling
        private static readonly FontFamily HistoryFont = new FontFamily("Figtree");
        private static readonly SolidColorBrush ExpressionBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
        private static readonly SolidColorBrush ResultBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));

        public CalculatorPanel()
        {
            InitializeComponent();
            Log.Info("[CalculatorPanel] Initialized");
        }

        public void UpdateFromReplies(List<RReply> replies)
        {
            try
            {
                // A null or empty list resets the shown result to =0 but leaves the history
                // untouched.
                if (replies is null || replies.Count is 0)
                {
                    Log.Info("[CalculatorPanel] UpdateFromReplies called with no replies");
                    Clear();
                    return;
                }

                // Takes the first reply whose owner's InternalName is calculator, and skips
                // replies that have no owner.
                RReply calculatorReply = replies.Find(r => r.Owner is not null && r.Owner.InternalName == "calculator");
                if (calculatorReply is not null)
                {
                    // The expression comes from the current input string, not from the reply; the
                    // reply title supplies only the value.
                    var expression = Thyme.UI.CurrentInputString;
                    var result = calculatorReply.title;
                    Log.Info($"[CalculatorPanel] UpdateFromReplies - Expression: {expression} = {result}");
                    // The label prefixes the result with =, whereas the history stores the bare
                    // result.
                    resultText.Text = $"={result}";
                    AddToHistory(expression, result);
                }
                else
                {
                    Log.Info("[CalculatorPanel] UpdateFromReplies - No calculator reply found");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error updating calculator panel");
            }
        }

        public void Clear()
        {
            try
            {
                Log.Info("[CalculatorPanel] Clear called");
                // Only the result label is reset; the history list and its rows stay as they are.
                resultText.Text = "=0";
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error clearing calculator panel");
            }
        }
        
        /// <summary>
        /// Function buttons append text to the shared input string rather than replacing it.
        /// </summary>
        private void FunctionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not Button button)
                    return;
                
                // The button content becomes the inserted text. For example, clicking sin with
                // input 2+ gives 2+sin(, while π is renamed to pi and gets no parenthesis.
                var function = button.Content.ToString();
                Log.Info($"[CalculatorPanel] Function button clicked: {function}");
                
                // Map display symbols to actual mathjs function names
                if (function == "π")
                    function = "pi";
                if (function == "EXP")
                    function = "exp";
                
                // Trig and math functions need opening parenthesis
                if (new[] { "sin", "cos", "tan", "sqrt", "abs", "log", "ln", "exp" }.Contains(function))
                    function += "(";
                
                // Append function to current input
                var currentInput = Thyme.UI.CurrentInputString;
                Thyme.UI.CurrentInputString = currentInput + function;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error handling function button click");
            }
        }

        /// <summary>
        /// A pair with an identical expression and result that is already in the list is ignored
        /// outright, so it is neither added again nor moved to the top.
        /// </summary>
        private void AddToHistory(string expression, string result)
        {
            try
            {
                // Avoid duplicate entries
                if (history.Any(h => h.Expression == expression && h.Result == result))
                    return;

                // Add new item at the top
                var newItem = new CalculatorHistoryItem
                {
                    Expression = expression,
                    Result = result,
                    Timestamp = DateTime.Now
                };
                history.Insert(0, newItem);

                // Keep only max items
                if (history.Count > MaxHistoryItems)
                {
                    // Inserting at 0 and then trimming the last element means an eleventh entry
                    // pushes out the oldest one, so the count stays at 10.
                    history.RemoveAt(history.Count - 1);
                }

                UpdateHistoryDisplay();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error adding to calculator history");
            }
        }

        private void UpdateHistoryDisplay()
        {
            try
            {
                // The panel is rebuilt from scratch on each call, so its rows always follow the
                // list order.
                HistoryPanel.Children.Clear();

                if (history.Count == 0)
                {
                    EmptyHistoryText.Visibility = Visibility.Visible;
                    // Children.Clear removed every child, including the placeholder, so it is
                    // added back to show the empty state.
                    HistoryPanel.Children.Add(EmptyHistoryText);
                    return;
                }

                EmptyHistoryText.Visibility = Visibility.Collapsed;

                foreach (var item in history)
                {
                    var historyItemGrid = new Grid
                    {
                        Margin = new Thickness(0, 4, 0, 4),
                        Cursor = Cursors.Hand
                    };

                    // The expression column takes the remaining width and is trimmed with an
                    // ellipsis, while the result column sizes to its text and is never cut.
                    historyItemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    historyItemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var expressionText = new TextBlock
                    {
                        Text = item.Expression,
                        FontFamily = HistoryFont,
                        FontSize = 12,
                        Foreground = ExpressionBrush,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Grid.SetColumn(expressionText, 0);

                    var resultText = new TextBlock
                    {
                        Text = item.Result,
                        FontFamily = HistoryFont,
                        FontSize = 12,
                        Foreground = ResultBrush,
                        Margin = new Thickness(12, 0, 0, 0)
                    };
                    Grid.SetColumn(resultText, 1);

                    historyItemGrid.Children.Add(expressionText);
                    historyItemGrid.Children.Add(resultText);

                    // Create a closure to capture the expression value
                    string expressionToLoad = item.Expression;
                    
                    // Allow clicking on history items to reload them
                    historyItemGrid.MouseLeftButtonDown += (s, e) =>
                    {
                        // Clicking a row replaces the whole input string with that row's
                        // expression, unlike the function buttons, which append.
                        Thyme.UI.CurrentInputString = expressionToLoad;
                        Log.Info($"[CalculatorPanel] History item clicked: {expressionToLoad}");
                    };

                    HistoryPanel.Children.Add(historyItemGrid);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error updating history display");
            }
        }
    }
}
