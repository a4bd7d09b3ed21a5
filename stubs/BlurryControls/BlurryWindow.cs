// Stand-in for BlurryControls.Controls.BlurryWindow (the BlurryControls library is served by no
// package registry): a plain WPF Window with the Strength property the launcher's XAML binds.
// It draws no blur itself.
using System.Windows;

namespace BlurryControls.Controls
{
    public class BlurryWindow : Window
    {
        public static readonly DependencyProperty StrengthProperty =
            DependencyProperty.Register(nameof(Strength), typeof(double), typeof(BlurryWindow), new PropertyMetadata(0.0));

        public double Strength
        {
            get { return (double)GetValue(StrengthProperty); }
            set { SetValue(StrengthProperty, value); }
        }
    }
}
