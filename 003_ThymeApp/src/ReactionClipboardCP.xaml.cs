/*
 * Settings panel for the clipboard reaction: the constructor points the panel's data context at
 * the reaction's Prefs and fills two combo boxes with fixed choices. Save writes those same Prefs,
 * and the clear button wipes the history only after the user confirms.
 */
using System.Windows;
using System.Windows.Controls;
using WPFUtils;

namespace ThymeApp
{
    /// <summary>
    /// Interaction logic for ReactionClipboardCP.xaml
    /// </summary>
    public partial class ReactionClipboardCP : UserControl, IRControlPanel
    {
        ReactionClipboard reaction;

        /// <summary>
        /// Values are minutes, with 0 meaning keep forever; for example, one week is 7 * 24 * 60 =
        /// 10080.
        /// </summary>
        WPFUtils.ComboboxItem[] itemLifespans = {
            new WPFUtils.ComboboxItem("Keep forever", 0),
            new WPFUtils.ComboboxItem("After 5 minutes", 5),
            new WPFUtils.ComboboxItem("After 30 minutes", 30),
            new WPFUtils.ComboboxItem("After 1 hour", 60),
            new WPFUtils.ComboboxItem("After 1 day", 24 * 60),
            new WPFUtils.ComboboxItem("After 1 week", 7 * 24 * 60)
        };

        /// <summary>
        /// Sizes use decimal multiples, so "1k" is 1000, not 1024.
        /// </summary>
        WPFUtils.ComboboxItem[] itemClipboardSize = {
            new WPFUtils.ComboboxItem("128", 128),
            new WPFUtils.ComboboxItem("256", 256),
            new WPFUtils.ComboboxItem("1k", 1000),
            new WPFUtils.ComboboxItem("10k", 10 * 1000),
            new WPFUtils.ComboboxItem("100k", 100 * 1000),
            new WPFUtils.ComboboxItem("500k", 500 * 1000),
            new WPFUtils.ComboboxItem("1 mln", 1 * 1000 * 1000),
            new WPFUtils.ComboboxItem("10 mln", 10 * 1000 * 1000)
        };

        public ReactionClipboardCP(ReactionClipboard reaction)
        {
            InitializeComponent();

            this.reaction = reaction;
            // Bindings resolve against the Prefs object that Save later persists.
            this.DataContext = reaction.Prefs;

            // The slider limits the number of saved items to the range 2 through 300.
            this.itemsSavedSlider.Minimum = 2;
            this.itemsSavedSlider.Maximum = 300;

            this.itemLifespanComboBox.ItemsSource = itemLifespans;
            this.maxSizeComboBox.ItemsSource = itemClipboardSize;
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
            // Any answer other than Yes leaves the history untouched.
            if (MessageBox.Show("Do you want to clear the current history?", "Confirm clear", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                reaction.ClearHistory();
            }
        }
    }
}
