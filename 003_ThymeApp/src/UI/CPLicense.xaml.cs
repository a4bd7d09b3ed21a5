/*
 * Shows whether a license is active or the app is in trial, and lets the user enter or delete a
 * license key. On construction it reads Thyme.Licenses.currentLicense to choose between the
 * license-details view and the trial-days view. It enables Save only when the input box has
 * non-whitespace text, and Delete only when a license is present. Saving converts the text to
 * bytes and verifies it; a non-null result reloads the status and asks Thyme.ControlPanel to
 * refresh the reaction page, otherwise an error label appears. Every method that touches the UI or
 * licensing catches its own exceptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ThymeApp.UI
{
    public partial class CPLicense : UserControl, IRControlPanel
    {
        public CPLicense()
        {
            InitializeComponent();
            // LoadLicenseStatus sets the button states only on success, so the second call at the
            // next line still sets them when loading falls into its catch.
            LoadLicenseStatus();
            UpdateButtonStates();
        }

        private void LoadLicenseStatus()
        {
            try
            {
                // A null current license is the only thing that selects the trial view.
                if (Thyme.Licenses.currentLicense != null)
                {
                    DisplayActiveLicenseInfo();
                }
                else
                {
                    DisplayTrialInfo();
                }
                
                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                // Both display helpers catch their own errors, so this is reached mainly when
                // reading Thyme.Licenses itself throws.
                DisplayErrorState("Error loading license information");
            }
        }

        private void DisplayActiveLicenseInfo()
        {
            try
            {
                LicenseInfo license = Thyme.Licenses.currentLicense;
                
                LicenseStatusLabel.Text = "License Status: Active";
                LicenseDetailsPanel.Visibility = Visibility.Visible;
                TrialInfoLabel.Visibility = Visibility.Collapsed;
                
                // A missing field shows "Not specified" instead of leaving the label with just its
                // prefix.
                LicenseNameLabel.Text = "Name: " + (license.Name ?? "Not specified");
                LicenseEmailLabel.Text = "Email: " + (license.Email ?? "Not specified");
                LicenseOrderLabel.Text = "Order: " + (license.Order ?? "Not specified");
            }
            catch (Exception ex)
            {
                DisplayErrorState("Error displaying license information");
            }
        }

        private void DisplayTrialInfo()
        {
            try
            {
                LicenseStatusLabel.Text = "License Status: Trial";
                LicenseDetailsPanel.Visibility = Visibility.Collapsed;
                TrialInfoLabel.Visibility = Visibility.Visible;
                
                // The count is shown as returned, with no clamping; for example, -2 would display
                // as "Trial Days Remaining: -2".
                int remainingDays = Thyme.Licenses.GetRemainingTrialDays();
                TrialInfoLabel.Text = string.Format("Trial Days Remaining: {0}", remainingDays);
            }
            catch (Exception ex)
            {
                DisplayErrorState("Error loading trial information");
            }
        }

        private void DisplayErrorState(string errorMessage)
        {
            try
            {
                LicenseStatusLabel.Text = "License Status: Error";
                LicenseDetailsPanel.Visibility = Visibility.Collapsed;
                // The error state reuses the trial label as its message area, so that label is
                // made visible even though no trial is shown.
                TrialInfoLabel.Visibility = Visibility.Visible;
                TrialInfoLabel.Text = errorMessage;
            }
            catch (Exception ex2)
            {
            }
        }

        private void OnSaveLicenseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Text is trimmed before the empty check, so input of only spaces gets the prompt.
                // Null text becomes null through the ?. operator and is rejected the same way.
                string licenseText = LicenseInputTextBox.Text?.Trim();
                if (string.IsNullOrEmpty(licenseText))
                {
                    ShowLicenseError("Please enter a license key");
                    return;
                }
                
                ProcessLicenseInput(licenseText);
            }
            catch (Exception ex)
            {
                ShowLicenseError("An error occurred while processing the license");
            }
        }

        private void OnDeleteLicenseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageDialogResult result = MessageDialog.Show(
                    "Are you sure you want to delete the current license? This will revert to trial mode.",
                    "Confirm License Deletion",
                    MessageDialogButtons.YesNo,
                    MessageDialogImage.Question);
                
                // Only Yes deletes; any other result leaves the license, the input and the labels
                // untouched.
                if (result == MessageDialogResult.Yes)
                {
                    Thyme.Licenses.DeleteSavedLicense();
                    
                    LicenseInputTextBox.Clear();
                    HideLicenseError();
                    
                    // Reloading re-reads currentLicense, which updates the status view and the
                    // Delete button after the deletion.
                    LoadLicenseStatus();
                    TriggerReactionPageUIUpdate();
                }
            }
            catch (Exception ex)
            {
                ShowLicenseError("An error occurred while deleting the license");
            }
        }

        private void ProcessLicenseInput(string licenseText)
        {
            try
            {
                LicenseInfo verifiedLicense = null;
                
                // Format errors and any other conversion or verification failure all leave
                // verifiedLicense null. They therefore end in the same invalid-license message
                // rather than the generic one in the outer catch.
                try
                {
                    byte[] licenseBytes = Thyme.Licenses.CleanAndConvertToByteArray(licenseText, false);
                    verifiedLicense = Thyme.Licenses.VerifyLicense(licenseBytes, true, false);
                }
                catch (FormatException ex)
                {
                }
                catch (Exception ex2)
                {
                }
                
                // Success is judged only by a non-null result; the status view is then rebuilt
                // from currentLicense.
                if (verifiedLicense != null)
                {
                    HideLicenseError();
                    LoadLicenseStatus();
                    TriggerReactionPageUIUpdate();
                }
                else
                {
                    ShowLicenseError("ERROR: INVALID LICENSE");
                    // On failure the status view is not reloaded; only the button states are
                    // recomputed.
                    UpdateButtonStates();
                }
            }
            catch (Exception ex)
            {
                ShowLicenseError("An error occurred while processing the license");
            }
        }

        private void ShowLicenseError(string errorMessage)
        {
            try
            {
                LicenseErrorLabel.Text = errorMessage;
                LicenseErrorLabel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
            }
        }

        private void HideLicenseError()
        {
            try
            {
                LicenseErrorLabel.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
            }
        }

        private void TriggerReactionPageUIUpdate()
        {
            try
            {
                // The refresh is skipped when no control panel exists, so this page still works
                // without one.
                if (Thyme.ControlPanel != null)
                {
                    Thyme.ControlPanel.TriggerReactionPageUIUpdate();
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void UpdateButtonStates()
        {
            try
            {
                // Each control is null-checked, so a call made before the named elements are
                // connected skips those buttons instead of throwing.
                bool hasTextInput = !string.IsNullOrWhiteSpace(LicenseInputTextBox?.Text);
                if (SaveLicenseButton != null)
                {
                    SaveLicenseButton.IsEnabled = hasTextInput;
                }
                
                // Delete follows currentLicense, not the text box, so it stays enabled while a
                // license exists even if the input is empty.
                bool hasCurrentLicense = Thyme.Licenses.currentLicense != null;
                if (DeleteLicenseButton != null)
                {
                    DeleteLicenseButton.IsEnabled = hasCurrentLicense;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs on every edit, so Save is enabled or disabled as the user types.
        /// </summary>
        private void OnLicenseInputTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                UpdateButtonStates();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The control itself serves as the control-panel page.
        /// </summary>
        public UserControl GetCPInterface()
        {
            return this;
        }

        public void Save()
        {
            try
            {
                // This writes only the shared preference object. Any exception is discarded, so a
                // failed write goes unreported.
                Thyme.Saves.SavePref(Thyme.Prefs);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
