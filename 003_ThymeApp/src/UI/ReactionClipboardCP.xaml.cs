/*
 * Settings panel for the clipboard reaction. It binds to the reaction's prefs and fills the slider
 * and combo boxes with fixed choices. Save writes the prefs through Thyme.Saves, and the clear
 * button empties the history after confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using ThymeApp.UI;

namespace ThymeApp.UI
{
    /// <summary>
    /// Interaction logic for ReactionClipboardCP.xaml
    /// </summary>
    public partial class ReactionClipboardCP : UserControl, IRControlPanel
    {
        ReactionClipboard reaction;

        /// <summary>
        /// Going by the labels, the values are minutes: 1 day is 60*24 = 1440, 1 week is 60*24*7 =
        /// 10080, and 0 pairs with keep forever.
        /// </summary>
        WPFUtils.ComboboxItem[] itemLifespans =
        {
            new WPFUtils.ComboboxItem("Keep forever", 0),
            new WPFUtils.ComboboxItem("After 5 minutes", 5),
            new WPFUtils.ComboboxItem("After 30 minutes", 30),
            new WPFUtils.ComboboxItem("After 1 hour", 60),
            new WPFUtils.ComboboxItem("After 1 day", 60*24),
            new WPFUtils.ComboboxItem("After 1 week", 60*24*7),
        };

        /// <summary>
        /// Sizes use decimal steps, so 1k is 1000 and 1 mln is 1000000.
        /// </summary>
        WPFUtils.ComboboxItem[] itemClipboardSize =
        {
            new WPFUtils.ComboboxItem("128", 128),
            new WPFUtils.ComboboxItem("256", 256),
            new WPFUtils.ComboboxItem("1k", 1000),
            new WPFUtils.ComboboxItem("10k", 10000),
            new WPFUtils.ComboboxItem("100k", 100000),
            new WPFUtils.ComboboxItem("500k", 500000),
            new WPFUtils.ComboboxItem("1 mln", 1000000),
            new WPFUtils.ComboboxItem("10 mln", 10000000),

        };


        public ReactionClipboardCP(ReactionClipboard reaction)
        {
            InitializeComponent();
            this.reaction = reaction;
            DataContext = reaction.Prefs;

            // The limits are set after InitializeComponent because the named controls only exist
            // from then on.
            itemsSavedSlider.Minimum = 2;
            itemsSavedSlider.Maximum = 300;
            itemLifespanComboBox.ItemsSource = itemLifespans;
            maxSizeComboBox.ItemsSource = itemClipboardSize;
        }

        public UserControl GetCPInterface()
        {
            return this;
        }

        public void Save()
        {
            Thyme.Saves.SavePref(reaction.Prefs);
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // The history is cleared only when the user answers Yes.
            if (MessageDialog.Show("Do you want to clear the current history?", "Confirm clear", MessageDialogButtons.YesNo, MessageDialogImage.Question) == MessageDialogResult.Yes)
            {
                reaction.ClearHistory();
            }
        }
    }
}
