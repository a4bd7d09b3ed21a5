using System.Windows;

namespace ThymeApp.UI
{
    /// <summary>
    /// Shown while an update downloads; Thyme closes it when the download ends or fails.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }
    }
}
