/*
 * A user control that shows a close icon on an inner button and re-raises that button's click as
 * ResetClicked. The constructor builds the XAML tree, loads the icon, then becomes its own
 * DataContext so XAML bindings read CloseIcon and IsEnabled from this control. Changes to
 * IsEnabled go through OnIsEnabledChanged into UpdateVisualState, which copies the value onto
 * MainButton and switches between the Normal and Disabled visual states.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ThymeApp.UI.Controls
{
    /// <summary>
    /// Reusable reset/clear button with X icon and two states (enabled/disabled)
    /// </summary>
    public partial class ResetButton : UserControl
    {
        public event RoutedEventHandler ResetClicked;

        // Dependency Properties
        public BitmapImage CloseIcon
        {
            get { return (BitmapImage)GetValue(CloseIconProperty); }
            set { SetValue(CloseIconProperty, value); }
        }

        /// <summary>
        /// Reads and writes IsEnabledProperty, so each set that changes the value runs
        /// OnIsEnabledChanged.
        /// </summary>
        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        // Dependency Property Registrations
        public static readonly DependencyProperty CloseIconProperty =
            DependencyProperty.Register(nameof(CloseIcon), typeof(BitmapImage), typeof(ResetButton),
                new PropertyMetadata(null));

        /// <summary>
        /// Defaults to true, and the callback fires only on an actual change, so no visual state is
        /// applied until IsEnabled first takes a different value.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(ResetButton),
                new PropertyMetadata(true, OnIsEnabledChanged));

        public ResetButton()
        {
            InitializeComponent();
            LoadCloseIcon();
            // Set last, so bindings in the XAML resolve against this control's own properties,
            // including the icon just loaded.
            this.DataContext = this;
        }

        /// <summary>
        /// Loads the Close.png icon for the reset button
        /// </summary>
        private void LoadCloseIcon()
        {
            try
            {
                CloseIcon = Thyme.Images.GetLocalImage("Close");
            }
            catch (Exception ex)
            {
                // If the first loader throws, a pack URI to the same file in the application's
                // resources is tried; if that fails too, CloseIcon keeps its null default and only
                // debug output records it.
                System.Diagnostics.Debug.WriteLine($"ERROR loading Close icon: {ex.Message}");
                // Try fallback to pack URI
                try
                {
                    var fallbackUri = new Uri("pack://application:,,,/ThymeData/local/images/Close.png");
                    CloseIcon = new BitmapImage(fallbackUri);
                }
                catch (Exception fallbackEx)
                {
                    System.Diagnostics.Debug.WriteLine($"ERROR loading Close icon fallback: {fallbackEx.Message}");
                }
            }
        }

        /// <summary>
        /// Handle IsEnabled property changes to update visual state
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ResetButton resetButton)
            {
                resetButton.UpdateVisualState();
            }
        }

        /// <summary>
        /// Updates the visual state based on IsEnabled property
        /// </summary>
        private void UpdateVisualState()
        {
            // MainButton is created by InitializeComponent; the check skips the update when it
            // does not exist yet.
            if (MainButton != null)
            {
                MainButton.IsEnabled = IsEnabled;
                
                var state = IsEnabled ? "Normal" : "Disabled";
                VisualStateManager.GoToState(this, state, true);
            }
        }

        /// <summary>
        /// Handle button click event
        /// </summary>
        private void OnResetButtonClick(object sender, RoutedEventArgs e)
        {
            // Re-raised with this control as sender and the inner click's event args.
            ResetClicked?.Invoke(this, e);
        }
    }
}
