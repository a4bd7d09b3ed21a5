/*
 * Button that records a key combination. A click disables every record button, unhooks hotkeys and
 * starts recording on Thyme.Input. The recorded combination is then shown and passed on through
 * CombinationRecorded, and the buttons are enabled again.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ThymeApp.UI
{
    /// <summary>
    /// Interaction logic for CPHotkeyRecordButton.xaml
    /// </summary>
    public partial class CPHotkeyRecordButton : Button
    {
        /// <summary>
        /// These are static, so each instance's OnLock and OnUnlock join one shared delegate, and a
        /// click on any button disables all of them at once.
        /// </summary>
        protected static Action Lock;
        protected static Action Unlock;
        public Action<KeysCombination> CombinationRecorded;

        public CPHotkeyRecordButton()
        {
            Click += new RoutedEventHandler(OnStartRecordingCombination);
            Lock += OnLock;
            Unlock += OnUnlock;
        }

        
        public void OnStartRecordingCombination(object sender, RoutedEventArgs e)
        {
            Lock?.Invoke();
            Thyme.Input.UnhookHotkeys();
            Thyme.Input.StartRecordingCombination();
            Thyme.Input.CombinationRecorded += OnStopRecordingCombination;
            Content = "Recording...";
        }

        public void OnStopRecordingCombination(KeysCombination combination)
        {
            if (combination != null)
            {
                Thyme.Input.CombinationRecorded -= OnStopRecordingCombination;
                Content = combination.ToString();
                CombinationRecorded?.Invoke(combination);
            }

            else
            {
                // The handler stays subscribed on this path, so the next recorded combination
                // still reaches this button.
                Content = "Invalid Hotkey, retry";
            }
            Unlock?.Invoke();

        }

        public void OnLock()
        {
            IsEnabled = false;
        }

        public void OnUnlock()
        {
            IsEnabled = true;
        }
    }
}
