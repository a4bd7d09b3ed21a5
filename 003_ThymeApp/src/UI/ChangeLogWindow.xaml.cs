using System.Windows;

namespace ThymeApp.UI
{
    /// <summary>
    /// Names the installed version, as the last update check recorded it in the prefs.
    /// </summary>
    public partial class ChangeLogWindow : Window
    {
        public ChangeLogWindow()
        {
            InitializeComponent();
            versionText.Text = "Thyme version " + Thyme.Prefs.CurrentThymeVersion;
        }
    }
}
