using System.Windows;
using System.Windows.Controls;

namespace ThymeApp.UI
{
    /// <summary>
    /// One user hotkey in the control panel: its combination, the text it runs and an Edit button.
    /// </summary>
    public partial class CPHotkeyListItem : UserControl
    {
        private ThymeHotkey hotkey;

        public CPHotkeyListItem(ThymeHotkey hotkey)
        {
            InitializeComponent();
            this.hotkey = hotkey;

            combinationText.Text = hotkey.combination?.ToString();
            actionText.Text = hotkey.actionToExecute?.actionText;
        }

        private void OnEditHotkey(object sender, RoutedEventArgs e)
        {
            Thyme.ControlPanel.OnStartHotkeyEdit(hotkey);
        }
    }
}
