/*
 * Settings panel for the contacts reaction that lists linked accounts and turns add, refresh and
 * remove actions into requests on the reaction. Each request takes a success callback and a
 * failure callback. On success the handler updates the reaction's data, rebuilds the account list
 * and shows a message. On failure it shows the error and resets the reaction on the dispatcher. A
 * prefs reset on the reaction requests removal of every account and clears the Google folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ThymeApp.UI;

namespace ThymeApp
{
    public partial class ReactionContactsCP : UserControl, IRControlPanel
    {
        ReactionContacts reaction;

        public ReactionContactsCP(ReactionContacts reaction)
        {
            this.reaction = reaction;
            reaction.ResettingPrefs += OnReset;
            // DataContext is set before InitializeComponent so the XAML bindings see the prefs
            // when it loads.
            this.DataContext = reaction.Prefs;
            InitializeComponent();

            UpdateActiveAccountsList();
        }



        public void UpdateActiveAccountsList()
        {
            // The panel is rebuilt from scratch, and each new item gets its own remove and refresh
            // handlers.
            activeAccountsPanel.Children.Clear();
            foreach (var account in reaction.Accounts)
            {
                ReactionContactsListItem item = new ReactionContactsListItem(account);
                activeAccountsPanel.Children.Add(item);
                item.RemoveAccount += OnRemoveAccount;
                item.RefreshAccount += OnRefreshAccount;
            }
            // Hides the panel entirely when there are no accounts.
            activeAccountsPanel.Visibility = reaction.Accounts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void OnReset()
        {
            // Requests removal of each linked account once, iterating over a snapshot of the list.
            foreach (var account in reaction.Accounts.ToList())
            {
                reaction.RequestRemoveAccount(account,
                    OnRequestRemoveAccountSuccessful,
                    OnRequestRemoveAccountFailed);
            }
            // This runs right after the removal requests are issued, without waiting for their
            // callbacks.
            GoogleUtils.CleanGoogleFolder();
        }

        private void OnAddAccount(object sender, EventArgs e)
        {
            string accountName;
            // Numbering starts one past the stored account count and rises until reaction.Accounts
            // has no such name. With zero stored accounts, c is 1, which gives the bare name; if
            // that name is taken, the next try appends 2.
            int c = ((ReactionContactsPrefs)reaction.Prefs).GoogleAccountsList.Count + 1;
            do
            {
                accountName = System.Environment.UserName + "'s contacts";
                if (c > 1)
                {
                    accountName += " " + c;
                }
                c++;
            }
            while (reaction.Accounts.Contains(accountName));

            reaction.RequestContactsOfAccount(accountName, 
                (list,account) => OnRequestContactsSuccessful(list,account),
                (error) => OnRequestContactsFailed(error));
        }

        private void OnRemoveAccount(string account)
        {
            reaction.RequestRemoveAccount(account,
                OnRequestRemoveAccountSuccessful,
                OnRequestRemoveAccountFailed);
        }

        private void OnRefreshAccount(string account)
        {
            reaction.RequestContactsOfAccount(account,
                OnRequestContactsSuccessful,
                OnRequestContactsFailed);
        }

        #region Contact Async Handling

        private void OnRequestContactsSuccessful(List<Contact> list, string account)
        {
            reaction.SetContactsOfAccount(list, account);
            UpdateActiveAccountsList();
            MessageDialog.Show($"{list.Count} contacts downloaded.", "Success", MessageDialogButtons.OK, MessageDialogImage.Information);
        }

        private void OnRequestContactsFailed(string error)
        {
            MessageDialog.Show("Failed to retrieve contacts: " + error, "Error", MessageDialogButtons.OK, MessageDialogImage.Error);
            // Reset goes through the dispatcher so it runs on the UI thread even when the callback
            // arrives on another thread.
            this.Dispatcher.Invoke(() =>
            {
                reaction.Reset();
            });
        }
        #endregion

        #region Removal Async Handling

        private void OnRequestRemoveAccountSuccessful(string account)
        {
            // The account is dropped from the reaction only once the request reports success, and
            // then the list is redrawn.
            reaction.RemoveAccount(account);
            UpdateActiveAccountsList();
            MessageDialog.Show(account + " deleted.", "Success", MessageDialogButtons.OK, MessageDialogImage.Information);
        }

        private void OnRequestRemoveAccountFailed(string error)
        {
            MessageDialog.Show("There has been an error removing account." + error, "Error", MessageDialogButtons.OK, MessageDialogImage.Error);
            this.Dispatcher.Invoke(() =>
            {
                this.reaction.Reset();
            });
        }
        #endregion

        public UserControl GetCPInterface()
        {
            return this;
        }

        public void Save()
        {
            Thyme.Saves.SavePref(reaction.Prefs);
        }
    }
}
