using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ThymeApp.UI.Controls
{
    /// <summary>
    /// Plain button of the control panel pages.
    /// </summary>
    public class DefaultButton : Button
    {
        public DefaultButton()
        {
            Padding = new Thickness(10, 3, 10, 3);
        }
    }

    /// <summary>
    /// Button without background or border.
    /// </summary>
    public class GhostButton : Button
    {
        public GhostButton()
        {
            Padding = new Thickness(10, 3, 10, 3);
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
        }
    }

    /// <summary>
    /// On/off toggle that reads "On" or "Off".
    /// </summary>
    public class Switch : ToggleButton
    {
        public Switch()
        {
            MinWidth = 50;
            Content = "Off";
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            Content = "On";
            base.OnChecked(e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            Content = "Off";
            base.OnUnchecked(e);
        }
    }

    /// <summary>
    /// Single-line text box.
    /// </summary>
    public class GlassTextField : TextBox
    {
        public GlassTextField()
        {
            Padding = new Thickness(3);
            VerticalContentAlignment = VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// Multi-line text box that wraps and scrolls.
    /// </summary>
    public class GlassTextArea : TextBox
    {
        public GlassTextArea()
        {
            Padding = new Thickness(3);
            AcceptsReturn = true;
            TextWrapping = TextWrapping.Wrap;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
    }
}
