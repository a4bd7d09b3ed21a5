/*
 * Provides a WPF control panel for a timer reaction. It uses the reaction's ReactionTimerPrefs as
 * its DataContext and lets the user edit a default duration, switch the reaction on or off, and
 * pick a .wav file as a custom sound. Duration text goes through TimeSpanToStringConverter in both
 * directions, and ConvertBack falls back to the first registered ReactionTimer's stored duration
 * when the text cannot be read. The toggle writes to global prefs and reapplies activation at
 * once, while the sound path stays in a dependency property until Save copies it into the prefs
 * and persists them.
 */
using System.Windows.Controls;
using System.Windows;
using System;
using ThymeApp.UI;
using System.Windows.Data;
using System.Linq;

namespace ThymeApp {

    public partial class ReactionTimerCP : UserControl, IRControlPanel {

        private ReactionTimer reactionTimer;

        /// <summary>
        /// The DataContext is assigned before InitializeComponent so the XAML bindings resolve
        /// against the prefs object as soon as they are created. Prefs must be a
        /// ReactionTimerPrefs, because the casts below depend on it.
        /// </summary>
        public ReactionTimerCP(ReactionTimer timer) {
            reactionTimer = timer;
            DataContext = reactionTimer.Prefs; // Hook into duration from prefs
            InitializeComponent();

            // Load default timer duration from Prefs
            ((ReactionTimerPrefs)reactionTimer.Prefs).DefaultTimerDuration = ((ReactionTimerPrefs)reactionTimer.Prefs).DefaultTimerDuration; // Load saved preference

            // Set the initial state of the toggle switch based on the reaction's active state
            TimerEnabledSwitch.IsChecked = reactionTimer.IsActive;

            // Load the CustomSoundPath from preferences
            ReactionTimerPrefs? prefs = reactionTimer.Prefs as ReactionTimerPrefs;
            CustomSoundPath = prefs.CustomSoundPath;
        }

        /// <summary>
        /// Rewrites the text field from the stored DefaultTimerDuration without changing prefs; for
        /// example, a stored 90 seconds becomes "00:01:30". The "00:05:00" literal applies only
        /// when Convert yields null.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e) {
            TimeSpanToStringConverter converter = new TimeSpanToStringConverter();
            string? originalTime = converter.Convert(((ReactionTimerPrefs)reactionTimer.Prefs).DefaultTimerDuration, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string;
            DefaultTimerDurationTextField.Text = (originalTime != null) ? originalTime : "00:05:00";
            Console.WriteLine("ReactionTimerCP.ResetButton_Click: Timer duration reset to default: " + originalTime);
        }

        /// <summary>
        /// Writes the enabled flag into global prefs and calls UpdateReactionsActivation, so the
        /// change takes effect immediately rather than waiting for Save.
        /// </summary>
        private void TimerEnabledSwitch_Checked(object sender, RoutedEventArgs e) {
            if (reactionTimer != null) {
                // Enable the timer reaction
                Thyme.Prefs.ToggleReactionStatus(reactionTimer.InternalName, true, false);
                Thyme.Instance.UpdateReactionsActivation();
                Console.WriteLine("ReactionTimerCP.TimerEnabledSwitch_Checked: Timer reaction enabled");
            }
        }

        /// <summary>
        /// Mirrors the checked handler with false, deactivating the reaction at once.
        /// </summary>
        private void TimerEnabledSwitch_Unchecked(object sender, RoutedEventArgs e) {
            if (reactionTimer != null) {
                // Disable the timer reaction
                Thyme.Prefs.ToggleReactionStatus(reactionTimer.InternalName, false, false);
                Thyme.Instance.UpdateReactionsActivation();
                Console.WriteLine("ReactionTimerCP.TimerEnabledSwitch_Unchecked: Timer reaction disabled");
            }
        }

        /// <summary>
        /// Close and Open have nothing to set up or release; the interface only requires them to
        /// exist.
        /// </summary>
        public void Close() {
            return;
        }

        /// <summary>
        /// The panel is its own interface, so the host receives this control directly.
        /// </summary>
        public UserControl GetCPInterface() {
            return this;
        }

        public void Open() {
            return;
        }

        /// <summary>
        /// Only CustomSoundPath is copied here because the duration is written by the Apply button
        /// and the active state by the toggle. SavePref then persists everything held in the prefs
        /// object.
        /// </summary>
        public void Save() {
            // Save the CustomSoundPath to preferences
            ReactionTimerPrefs? prefs = reactionTimer.Prefs as ReactionTimerPrefs;
            prefs.CustomSoundPath = CustomSoundPath;
            Console.WriteLine("ReactionTimerCP.Save: CustomSoundPath saved as: " + prefs.CustomSoundPath);

            // Log timer active state for debugging
            Console.WriteLine($"ReactionTimerCP.Save: Timer active state: {reactionTimer.IsActive}");

            // Save the preferences
            Thyme.Saves.SavePref(reactionTimer.Prefs);
        }

        // Dependency property for CustomSoundPath
        public static readonly DependencyProperty CustomSoundPathProperty =
            DependencyProperty.Register(nameof(CustomSoundPath), typeof(string), typeof(ReactionTimerCP), new PropertyMetadata(""));

        /// <summary>
        /// This CLR wrapper over the dependency property lets XAML bind to the path; it starts as
        /// an empty string until the constructor loads the saved value.
        /// </summary>
        public string CustomSoundPath {
            get { return (string)GetValue(CustomSoundPathProperty); }
            set { SetValue(CustomSoundPathProperty, value); }
        }

        /// <summary>
        /// For unreadable text, ConvertBack still returns a TimeSpan, namely the current default
        /// after a warning. Applying bad input therefore writes back the unchanged duration instead
        /// of skipping the assignment.
        /// </summary>
        private void ApplyDefaultTimerButton_Click(object sender, RoutedEventArgs e) {
            TimeSpanToStringConverter converter = new TimeSpanToStringConverter();
            TimeSpan? newTime = converter.ConvertBack(DefaultTimerDurationTextField.Text, typeof(TimeSpan), null, System.Globalization.CultureInfo.CurrentCulture) as TimeSpan?;

            if (newTime != null) {
                ((ReactionTimerPrefs)reactionTimer.Prefs).DefaultTimerDuration = (TimeSpan)newTime; // Save new duration
                Console.WriteLine($"ReactionTimerCP.ApplyDefaultTimerButton_Click: Default timer duration updated to: {newTime}");
            }
        }

        private void BrowseSoundFileButton_Click(object sender, RoutedEventArgs e) {
            // Open a file dialog to select a .wav file
            var dialog = new Microsoft.Win32.OpenFileDialog {
                Filter = "WAV files (*.wav)|*.wav"
            };

            // ShowDialog returns a nullable bool, so comparing to true treats a cancel and a null
            // result the same way.
            if (dialog.ShowDialog() == true) {
                // Update the CustomSoundPath property with the selected file path
                CustomSoundPath = dialog.FileName;
                Console.WriteLine("ReactionTimerCP.BrowseSoundFileButton_Click: CustomSoundPath set to: " + CustomSoundPath);
            }
        }

    }

    public class TimeSpanToStringConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // The hh component holds hours from 0 to 23 and whole days are dropped, so 1 day 2
            // hours formats as "02:00:00". Any non-TimeSpan value, including null, yields an empty
            // string.
            if (value is TimeSpan timeSpan) {
                // Format TimeSpan to "HH:mm:ss"
                string formattedTime = timeSpan.ToString(@"hh\:mm\:ss");
                Console.WriteLine($"Convert: {value} -> {formattedTime}");
                return formattedTime;
            }
            Console.WriteLine($"Convert: {value} -> (empty)");
            return string.Empty;
        }

        /// <summary>
        /// Formats are tried from strictest to loosest, and the first match wins.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            Console.WriteLine($"ConvertBack: {value}");

            string? input = value as string;
            if (!string.IsNullOrWhiteSpace(input)) {
                input = input.Trim();
                TimeSpan result;

                // Try parsing with explicit formats
                if (TimeSpan.TryParseExact(input, @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture, out result)) {
                    Console.WriteLine($"ConvertBack: Parsed as hh:mm:ss -> {result}");
                    return result;
                } else if (TimeSpan.TryParseExact(input, @"mm\:ss", System.Globalization.CultureInfo.InvariantCulture, out result)) {
                    Console.WriteLine($"ConvertBack: Parsed as mm:ss -> {result}");
                    return result;
                } else if (TimeSpan.TryParseExact(input, @"m\:ss", System.Globalization.CultureInfo.InvariantCulture, out result) ||
                           TimeSpan.TryParseExact(input, @"mm\:s", System.Globalization.CultureInfo.InvariantCulture, out result)) {
                    Console.WriteLine($"ConvertBack: Parsed as flexible mm:ss -> {result}");
                    return result;
                }

                // If the explicit formats fail, fallbacks:
                // - Fallback to TimeSpan.Parse's default handling
                if (input.Contains(":") && TimeSpan.TryParse(input, out result)) {
                    Console.WriteLine($"ConvertBack: Parsed with TimeSpan.Parse -> {result}");
                    return result;
                }
                
                // - Fallback to raw numeric time
                if (double.TryParse(input, out double numericValue) && numericValue >= 0) {
                    // A number up to 60 counts as minutes and a larger one as seconds. For
                    // example, "5" gives 5 minutes, "60" gives 1 hour, and "90" gives 1 minute 30
                    // seconds. Negative numbers fall through to the fallback.
                    if (numericValue <= 60) {
                        result = TimeSpan.FromMinutes(numericValue);
                        Console.WriteLine($"ConvertBack: Parsed as minutes -> {result}");
                    } else {
                        result = TimeSpan.FromSeconds(numericValue);
                        Console.WriteLine($"ConvertBack: Parsed as seconds -> {result}");
                    }
                    return result;
                }
            }

            // Show an error dialog if the input is invalid
            if (!string.IsNullOrWhiteSpace(value?.ToString())) {
                Console.WriteLine("ConvertBack: Invalid input, showing error dialog");
                MessageDialog.Show(
                    "Not a valid timer value! \nPlease use format HH:MM:SS (e.g., 00:05:00)\nResetting to default timer duration...",
                    "Timer Validation",
                    MessageDialogButtons.OK,
                    MessageDialogImage.Warning);
            }

            Console.WriteLine("ConvertBack: Returning default duration");
            // Returns the stored default so that invalid text reverts to the current value. First
            // throws if Thyme.Reactions holds no ReactionTimer.
            return ((ReactionTimerPrefs)Thyme.Reactions.OfType<ReactionTimer>().First().Prefs).DefaultTimerDuration; // Fallback to current value
        }
    }
}
