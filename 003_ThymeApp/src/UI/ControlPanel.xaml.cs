/*
 * Runs the settings window. On load it builds the reaction list, the user hotkey list and the
 * theme buttons from the shared Thyme state. The handlers for each section write changes into
 * Thyme.Prefs and persist them through Thyme.Saves. Only one reaction's settings pane is shown at
 * a time, and currentCP holds its controller so its edits can be saved before another reaction is
 * selected, the tab changes or the window hides. Closing is turned into saving and hiding, so the
 * same instance stays alive, and license changes refresh the reaction page so premium lock states
 * follow the license.
 */
using BlurryControls.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ThymeApp.UI 
{
    /// <summary>
    /// Logique d'interaction pour ControlPanel.xaml
    /// </summary>
    public partial class ControlPanel : BlurryWindow
    {
        #region Constructor

        public ControlPanel()
        {
            InitializeComponent();

            // The slider range is fixed in code, from 3 to 50 inclusive.
            itemsDisplayedSlider.Minimum = 3;
            itemsDisplayedSlider.Maximum = 50;

            // Setting the DataContext to the shared preferences object makes it the source for any
            // binding in this window that names no other source.
            DataContext = Thyme.Prefs;

            Dispatcher.Invoke(() =>
            {
                CustomSettingsLocationNameLabel.Content = Thyme.Resources.GlobalDataParentLocation;
            });
        }

        /// <summary>
        /// Populating the reactions selects the first one, so currentReaction is set from this
        /// point on, before any reaction handler can run.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PopulateReactionsList();

            PopulateHotkeysListUI();

            PopulateThemeUI();

            MainActivationRecordButton.CombinationRecorded += OnMainActivationHotkeyRecorded;
            MagnifyRecordButton.CombinationRecorded += OnMagnifyHotkeyRecorded;
        }

        #endregion

        #region Unsorted

        /// <summary>
        /// Used by the closing handler and by outside callers; a hidden window skips the save, so
        /// two calls in a row save only once.
        /// </summary>
        public void SaveAndCloseControlPanelIfActive()
        {
            if (IsVisible)
            {
                SaveCurrentReaction();
                Thyme.Saves.SavePref(Thyme.Prefs);
                Hide();
            }
        }

        #region Reaction

        #region Variables
        /// <summary>
        /// Buttons created by PopulateThemeUI, kept so that UpdateThemeInteface can refresh their
        /// enabled state.
        /// </summary>
        List<CPThemePreviewButton> themeSelectButtons = new List<CPThemePreviewButton>();
        /// <summary>
        /// Controller of the reaction pane on screen; it is set only when a selected item supplies
        /// a pane, and it is saved before the next switch.
        /// </summary>
        IRControlPanel currentCP;
        ReactionBase currentReaction;
        #endregion

        /// <summary>
        /// Adds one list item per reaction and then selects the first child, so at least one
        /// reaction must exist.
        /// </summary>
        public void PopulateReactionsList()
        {
            foreach (ReactionBase r in Thyme.Reactions)
            {
                CPReactionListItem item = new CPReactionListItem();
                item.SetReaction(r);

                item.CPItemSelected += OnCPItemSelected;

                reactionsListView.Children.Add(item);
            }

            OnCPItemSelected(reactionsListView.Children[0] as CPReactionListItem);
        }

        private void SaveCurrentReaction()
        {
            if (currentCP != null)
            {
                currentCP.Save();
            }
        }

        /// <summary>
        /// Switches the shown reaction: it saves the outgoing pane, swaps in the new pane,
        /// recomputes the enable checkbox and restyles every list item.
        /// </summary>
        private void OnCPItemSelected(CPReactionListItem item)
        {
            // The save must come before Clear, or the previous pane's edits would be lost when its
            // control is removed.
            SaveCurrentReaction();

            ReactionCPCanvas.Children.Clear();

            UserControl control = item.GetCPInterface();
            if (control != null)
            {
                ReactionCPCanvas.Children.Add(control);
                currentCP = item.GetCP();
            }

            currentReaction = item.CurrentReaction;

            Dispatcher.Invoke(() =>
            {
                iconBox.Image = currentReaction.ReactionIcon;
                reactionNameLabel.Content = currentReaction.DisplayName;
                reactionDescriptionText.Text = currentReaction.DisplayDescription;

                // For example, a premium reaction with no license gives reactionCanBeEnabled
                // false, so the reaction ends up unchecked whatever the prefs say, and an unlocked
                // reaction that is not enabled in prefs is checked unless it was manually
                // disabled.
                bool reactionCanBeEnabled = CanEnablePremiumCheckbox(currentReaction);
                bool activated;
                if (Thyme.Instance.IsReactionEnabledInPrefs(currentReaction.InternalName))
                {
                    activated = reactionCanBeEnabled;
                }
                else
                {
                    if(reactionCanBeEnabled)
                    {
                        activated = !Thyme.Instance.IsReactionManuallyDisabledInPrefs(currentReaction.InternalName);
                    }
                    else
                    {
                        activated = false;
                    }
                }

                reactionActivatedCheckbox.IsEnabled = reactionCanBeEnabled;
                reactionActivatedCheckbox.IsChecked = activated;
                // The computed state is written back, with !reactionCanBeEnabled as the third
                // argument, whereas the checkbox click handler passes false.
                Thyme.Prefs.ToggleReactionStatus(currentReaction.InternalName, activated, !reactionCanBeEnabled);

                reactionUpgradeToPremiumButton.Visibility = reactionCanBeEnabled ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

                // Special reactions hide the checkbox, and the reset button appears only when the
                // reaction has Prefs.
                reactionActivatedCheckbox.Visibility = ReactionBase.IsSpecialReaction(currentReaction) ? Visibility.Collapsed : Visibility.Visible;
                reactionResetButton.Visibility = currentReaction.Prefs == null ? Visibility.Collapsed : Visibility.Visible;
            });

            // The selected item gets the focused style, and premium items are styled as locked
            // while no license is loaded.
            foreach (CPReactionListItem i in reactionsListView.Children)
            { 
                bool lockedPremiumFeature = i.CurrentReaction.IsPremiumFeature && Thyme.Licenses.currentLicense == null;
                i.SetFocusedStyle((i == item), lockedPremiumFeature);
            }
        }

        /// <summary>
        /// True unless the reaction is premium and Thyme.Licenses has no current license.
        /// </summary>
        private bool CanEnablePremiumCheckbox(ReactionBase reaction)
        {
            return !reaction.IsPremiumFeature || Thyme.Licenses.currentLicense != null;
        }

        /// <summary>
        /// A null IsChecked is read as false, which disables the reaction.
        /// </summary>
        private void ActivateCheckboxClicked(object sender, RoutedEventArgs e)
        {
            bool value = (sender as CheckBox).IsChecked.GetValueOrDefault();

            Thyme.Prefs.ToggleReactionStatus(currentReaction.InternalName, value, false);
        }

        public void UpgradeToPremiumClicked(object sender, RoutedEventArgs e)
        {
            Utils.OpenURL("https://www.vendor.example/products/premium");
        }

        /// <summary>
        /// Reset runs only after Yes; the pane on screen is not rebuilt here.
        /// </summary>
        private void ReactionResetButton_Click(object sender, RoutedEventArgs e)
        {
            MessageDialogResult res = MessageDialog.Show("Are you sure?", "Confirm reset",
                       MessageDialogButtons.YesNo, MessageDialogImage.Question);

            if (res == MessageDialogResult.Yes)
            {
                currentReaction.Reset();
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Relocates the data folder inside a modal waiting window. ShowDialog blocks until that
        /// work ends, which keeps folderDialog and res alive for the closure.
        /// </summary>
        public void OnPreferenceFolderChangeButton(object sender, EventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Yes moves the existing data; No still switches to the new folder but
                    // leaves the old data in place; Cancel keeps the current location.
                    MessageDialogResult res = MessageDialog.Show("Do you want to move current preferences to this location?", "Move preferences",
                       MessageDialogButtons.YesNoCancel, MessageDialogImage.Information);

                    if (res == MessageDialogResult.Cancel)
                        return;

                    // Do long operation on a different thread
                    CPGenericWaitingWindow window = new CPGenericWaitingWindow(() =>
                    {
                        bool DontLeaveInOldLocation = false;
                        if (res == MessageDialogResult.Yes)
                        {
                            DontLeaveInOldLocation = true;
                        }

                        // Yes passes true and No passes false, the same flag
                        // ResetCustomSettingsLocation passes as true.
                        Thyme.Resources.UpdateThymeDataLocation(folderDialog.SelectedPath, DontLeaveInOldLocation);

                        // The work runs off the UI thread, so the label update has to be
                        // marshalled back through the Dispatcher.
                        Dispatcher.Invoke(() =>
                        {
                            CustomSettingsLocationNameLabel.Content = Thyme.Resources.GlobalDataParentLocation;
                        });
                    });

                    window.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Only Yes resets; No and Cancel both leave the location unchanged.
        /// </summary>
        public void OnPreferenceFolderResetButton(object sender, EventArgs e)
        {
            MessageDialogResult res = MessageDialog.Show("Are you sure? Preferences will be set back to default location.", "Move preferences",
                       MessageDialogButtons.YesNoCancel, MessageDialogImage.Information);

            if(res == MessageDialogResult.Yes)
            {
                // Do long operation on a different thread
                CPGenericWaitingWindow window = new CPGenericWaitingWindow(() =>
                {
                    // ResetCustomSettingsLocation wraps its whole body in Dispatcher.Invoke, so
                    // the relocation itself runs on the UI thread.
                    ResetCustomSettingsLocation();
                });

                window.ShowDialog();
            } 
        }

        /// <summary>
        /// If the folder does not exist, the click does nothing.
        /// </summary>
        public void OnPreferenceFolderOpenButton(object sender, EventArgs e)
        {
            if(Directory.Exists(Thyme.Resources.GlobalDataParentLocation))
            {
                Utils.StartProcess(Thyme.Resources.GlobalDataParentLocation);
            }
        }

        /// <summary>
        /// Moves the data back to Globals.DefaultDataPath, passing true, and shows that path in the
        /// label.
        /// </summary>
        public void ResetCustomSettingsLocation()
        {
            this.Dispatcher.Invoke(() =>
            {
                Thyme.Resources.UpdateThymeDataLocation(Globals.DefaultDataPath, true);
                CustomSettingsLocationNameLabel.Content = Globals.DefaultDataPath;
            });
        }

        /// <summary>
        /// Cancelling turns every close request into save-and-hide, so the window can be shown
        /// again later.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;

            SaveAndCloseControlPanelIfActive();
        }

        /// <summary>
        /// Changing tabs saves the edits in the current reaction pane.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveCurrentReaction();
        }

        #endregion

        #endregion

        #region Misc

        /// <summary>
        /// Passes false for both flags, as the tray menu's update item does.
        /// </summary>
        private void OnCheckForUpdatesButtonClicked(object sender, RoutedEventArgs e)
        {
            Thyme.Instance.CheckAndUpdate(false, false);
        }

        private void OnChangelogButtonClicked(object sender, RoutedEventArgs e)
        {
            Thyme.Instance.ShowChangeLogWindow();
        }

        private void OnMainActivationHotkeyRecorded(KeysCombination combination)
        {
            // Set hotkey
            Thyme.Prefs.MainActivationCombination = combination;
            // Reload hotkeys
            Thyme.Input.HookHotkeys();
            // Save
            Thyme.Saves.SavePref(Thyme.Prefs);
            // Update combobox
            PopulateHotkeysListUI();
        }

        /// <summary>
        /// Same sequence as the main activation handler: store the combination, re-hook, save, then
        /// rebuild the list.
        /// </summary>
        private void OnMagnifyHotkeyRecorded(KeysCombination combination)
        {
            Thyme.Prefs.MagnifyCombination = combination;
            Thyme.Input.HookHotkeys();
            Thyme.Saves.SavePref(Thyme.Prefs);
            PopulateHotkeysListUI();
        }

        #region Hotkeys

        /// <summary>
        /// The most recent edit window; it is replaced on each edit.
        /// </summary>
        public CPHotkeyEditWindow HotkeyEditWindow { get; protected set; }

        /// <summary>
        /// The list is rebuilt from scratch, so it can be called after any change to UserHotkeys
        /// without duplicating items.
        /// </summary>
        public void PopulateHotkeysListUI()
        {
            HotkeysListView.Children.Clear();

            // Add new item for each declared hotkey
            foreach (ThymeHotkey hotkey in Thyme.Prefs.UserHotkeys)
            {
                CPHotkeyListItem item = new CPHotkeyListItem(hotkey);
                HotkeysListView.Children.Add(item);
            }
        }

        /// <summary>
        /// The new hotkey is in UserHotkeys and on screen before the editor opens, and if the
        /// editor returns no hotkey, ReplaceHotkey removes it again.
        /// </summary>
        public void OnAddHotkeyClicked(object sender, RoutedEventArgs e)
        {
            // Create a new hotkey right away
            ThymeHotkey newHotkey = new ThymeHotkey();
            newHotkey.isHooked = true;

            // Add it to the list
            Thyme.Prefs.UserHotkeys.Add(newHotkey);

            // Add it to the UI
            CPHotkeyListItem item = new CPHotkeyListItem(newHotkey);
            HotkeysListView.Children.Add(item);

            // Edit it now
            OnStartHotkeyEdit(newHotkey);
        }

        /// <summary>
        /// ShowDialog blocks, so the replace and the save run only after the editor closes, and the
        /// refresh goes through Thyme.ControlPanel.
        /// </summary>
        public void OnStartHotkeyEdit(ThymeHotkey hotkeyInfo)
        {
            // Create a new hotkey edit window
            HotkeyEditWindow = new CPHotkeyEditWindow(hotkeyInfo);
            HotkeyEditWindow.Owner = this;

            // Open it
            HotkeyEditWindow.ShowDialog();

            // Get the hotkeys from edit window
            ReplaceHotkey(hotkeyInfo, HotkeyEditWindow.EditedHotkey);
            // Save changes
            Thyme.Saves.SavePref(Thyme.Prefs);

            // Refresh hotkeys
            Thyme.ControlPanel.RefreshHotkeyItems();
        }

        /// <summary>
        /// Removes and then appends, so an edited hotkey moves to the end of UserHotkeys; for
        /// example, editing the first of three hotkeys leaves it third. A null on either side skips
        /// that step.
        /// </summary>
        public void ReplaceHotkey(ThymeHotkey hotkey, ThymeHotkey newHotkey)
        {
            // Remove the input from the managed list
            if (hotkey != null)
                Thyme.Prefs.UserHotkeys.Remove(hotkey);
            // Add the new one
            if (newHotkey != null)
                Thyme.Prefs.UserHotkeys.Add(newHotkey);
        }

        /// <summary>
        /// BeginInvoke queues the work at Render priority and returns at once, so this can be
        /// called from any thread.
        /// </summary>
        public void RefreshHotkeyItems()
        {
            // Require UI thread
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                // Re-hook hotkeys
                Thyme.Input.HookHotkeys();

                // Re-populate UI
                PopulateHotkeysListUI();
            }));
        }

        #endregion

        #region Themes

        #region UserInterface
        /// <summary>
        /// A file gets a button only if Thyme.Saves.LoadTheme accepts it, and the theme is named
        /// after the file name without its extension.
        /// </summary>
        public void PopulateThemeUI()
        {
            themeContainer.Children.Clear();

            foreach (string themePath in Directory.GetFiles(Thyme.Resources.GlobalThemesPath))
            {
                Theme theme = new Theme(Path.GetFileNameWithoutExtension(themePath));

                if (Thyme.Saves.LoadTheme(theme))
                {
                    CPThemePreviewButton button = new CPThemePreviewButton();
                    button.SetTheme(theme);
                    button.ThemeSelected += OnThemeSelected;

                    themeContainer.Children.Add(button);
                    
                    themeSelectButtons.Add(button);
                }
            }

            UpdateThemeInteface();
        }

        /// <summary>
        /// The selection is stored and saved with the prefs, and then every button re-evaluates its
        /// enabled state.
        /// </summary>
        public void OnThemeSelected(Theme theme)
        {
            Thyme.Themes.Current = theme;
            Thyme.Saves.SavePref(Thyme.Prefs);

            UpdateThemeInteface();
        }

        public void UpdateThemeInteface()
        {
            foreach(CPThemePreviewButton button in themeSelectButtons)
            {
                button.UpdateEnabling();
            }
        }

        /// <summary>
        /// Only dropped files whose extension matches exactly, case included, are converted; all
        /// other files are skipped without feedback.
        /// </summary>
        private void OnDropTheme(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                StringBuilder feedback = new StringBuilder();

                bool newThemeWasImported = false;

                foreach (string f in files)
                {
                    string extension = System.IO.Path.GetExtension(f);

                    //Make sure we're opening the right file type
                    if (extension == ".alfredappearance")
                    {
                        try
                        {
                            Theme theme = AlfredThemeConverter.ConvertFromAlfredTheme(f);
                            
                            Thyme.Saves.SaveTheme(theme);

                            newThemeWasImported = true;
                            // A newline is added only between entries, so the feedback has one
                            // line per converted or failed file.
                            if(feedback.Length > 0)
                            {
                                feedback.Append("\n");
                            }
                            feedback.Append(theme.Name);
                            feedback.Append(" imported succesfully!");
                        }
                        catch
                        {
                            // Any exception from converting or saving becomes a message for that
                            // file, and the remaining files are still processed.
                            if (feedback.Length > 0)
                            {
                                feedback.Append("\n");
                            }
                            feedback.Append(Path.GetFileNameWithoutExtension(f));
                            feedback.Append(" was not imported correctly. Check the format.");
                        }
                    }
                }

                // Themes are reloaded and the buttons rebuilt only when at least one import
                // succeeded.
                if (newThemeWasImported)
                {
                    Thyme.Themes.LoadThemes();
                    PopulateThemeUI();
                }

                // Nothing is shown when no matching file was dropped.
                if (feedback.Length > 0)
                {
                    MessageDialog.Show(feedback.ToString(), "Import themes", MessageDialogButtons.OK, MessageDialogImage.Information);
                }
            }
        }

        #endregion

        #endregion

        #region Premium

        /// <summary>
        /// Reselects the item at index 1 so the checkbox state and lock styling are recomputed
        /// after a license change; the list needs at least two reactions.
        /// </summary>
        public void TriggerReactionPageUIUpdate()
        {
            OnCPItemSelected(reactionsListView.Children[1] as CPReactionListItem);
        }

        public void OnLicenseSaveButton(object sender, RoutedEventArgs e)
        {
            ProcessLicenseOnControlPanel(LicenseTextBox.Text);
        }
        public void OnLicenseDeleteButton(object sender, RoutedEventArgs e)
        {
            Thyme.Licenses.DeleteSavedLicense();
            SetInsertLicensePanel();
            TriggerReactionPageUIUpdate();
        }

        /// <summary>
        /// A FormatException from cleaning or verifying is treated like a failed verification, and
        /// the error label is shown.
        /// </summary>
        public void ProcessLicenseOnControlPanel(string licenseString)
        {
            LicenseInfo LicenseInUI = null;
            try
            {
                byte[] licenseBytes = Thyme.Licenses.CleanAndConvertToByteArray(LicenseTextBox.Text, false);
                LicenseInUI = Thyme.Licenses.VerifyLicense(licenseBytes, true, false);
            }
            catch (FormatException)
            {
            }

            if (LicenseInUI != null)
            {
                SetLicenseInfoPanel(LicenseInUI);
            }
            else
            {
                ShowLicenseError();
            }
        }
        /// <summary>
        /// Shows the entry header and hides the license details.
        /// </summary>
        public void SetInsertLicensePanel()
        {
            InsertLicenseHeader.Visibility = Visibility.Visible;
            LicenseInfoHeader.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ends by refreshing the reaction page so that premium items unlock.
        /// </summary>
        public void SetLicenseInfoPanel(LicenseInfo license)
        {
            InsertLicenseHeader.Visibility = Visibility.Collapsed;
            LicenseInfoHeader.Visibility = Visibility.Visible;
            LicenseNameLabel.Content = license.Name;
            LicenseEmailLabel.Content = license.Email;
            LicenseOrderLabel.Content = license.Order;

            TriggerReactionPageUIUpdate();
        }

        /// <summary>
        /// Only makes the feedback label visible; nothing in this class hides it again.
        /// </summary>
        public void ShowLicenseError()
        {
            LicenseVerificationFeedbackLabel.Visibility = Visibility.Visible;
        }

        #endregion

        #endregion
    }
}
