/*
 * Dialog for editing one hotkey. The constructor puts a new ThymeHotkey built from the given one
 * into a HotkeyWindowModel that the XAML binds to. A recorded combination from the record button
 * is written into that hotkey. The caller reads EditedHotkey after the window closes, and it is
 * null when the user chose remove.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ThymeApp.UI
{
    /// <summary>
    /// Interaction logic for CPHotkeyEditWindow.xaml
    /// </summary>
    public partial class CPHotkeyEditWindow : Window
    {
        public ThymeHotkey EditedHotkey 
        {
            get => model.thymeHotkey;
        }

        HotkeyWindowModel model;
        public CPHotkeyEditWindow(ThymeHotkey hotkey)
        {
            // The model and its hotkey are set before InitializeComponent so the bindings find
            // them when the XAML loads.
            model = new HotkeyWindowModel();
            DataContext = model;
            model.thymeHotkey = new ThymeHotkey(hotkey);
            InitializeComponent();
            recordHotkeyButton.CombinationRecorded += OnCombinationRecorded;
        }

        private void OnCombinationRecorded(KeysCombination combination)
        {
            model.thymeHotkey.combination = combination;
        }

        public void OnRemoveHotkey(object sender, RoutedEventArgs e)
        {
            // Setting the hotkey to null is how removal is reported to the caller through
            // EditedHotkey.
            model.thymeHotkey = null;
            this.Close();
        }

        public void OnSaveHotkey(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("saving "+ model.thymeHotkey.actionToExecute.actionText);
            this.Close();
        }
    }

    public class HotkeyWindowModel : ObservableObject
    {
        public ThymeHotkey thymeHotkey;

        public bool PerformSilently
        {
            get => thymeHotkey != null && thymeHotkey.performSilently;
            set
            {
                thymeHotkey.performSilently = value;
                OnPropertyChanged(nameof(PerformSilently));
            }
        }

        public string RecordHotkey
        {
            get => thymeHotkey.combination.ToString();
        }

        public string ActionText
        {
            // Shows "choose" while no hotkey is held.
            get => thymeHotkey != null ? thymeHotkey.actionToExecute.actionText : "choose";
            set
            {
                thymeHotkey.actionToExecute.actionText = value;
                OnPropertyChanged(nameof(ActionText));
            }
        }
    }
}
