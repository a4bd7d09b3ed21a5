using System;
using System.Windows;
using System.Windows.Controls;

namespace ThymeApp.UI
{
    /// <summary>
    /// Theme tile of the control panel: a small search box drawn in the theme's colours, with the
    /// theme's name as its text and a focused row under it. The button of the current theme is
    /// disabled.
    /// </summary>
    public class CPThemePreviewButton : Button
    {
        public Action<Theme> ThemeSelected;
        private Theme theme;

        public CPThemePreviewButton()
        {
            Width = 140;
            Height = 70;
            Margin = new Thickness(5);
            Click += (sender, e) => ThemeSelected?.Invoke(theme);
        }

        public void SetTheme(Theme theme)
        {
            this.theme = theme;

            StackPanel preview = new StackPanel { Width = 130, Background = theme.UI.backColor.Brush() };
            preview.Children.Add(new Border
            {
                Background = theme.UI.inputBoxBackColor.Brush(),
                Child = new TextBlock { Text = theme.Name, Margin = new Thickness(5), FontSize = 14, Foreground = theme.UI.inputBoxForeColor.Brush() }
            });
            preview.Children.Add(new Border
            {
                Background = theme.ListItem.focusColor.Brush(),
                Child = new TextBlock { Text = "Result", Margin = new Thickness(5, 2, 5, 2), Foreground = theme.ListItem.titleColorSelected.Brush() }
            });
            Content = preview;
        }

        public void UpdateEnabling()
        {
            IsEnabled = Thyme.Themes.Current?.Name != theme?.Name;
        }
    }
}
