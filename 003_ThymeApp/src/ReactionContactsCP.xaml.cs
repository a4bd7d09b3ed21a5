using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Google.GData.Contacts;

namespace ThymeApp
{
    /// <summary>
    /// Interaction logic for ReactionContactsCP.xaml
    /// </summary>
    public partial class ReactionContactsCP : UserControl, IRControlPanel
    {
        ReactionContacts reaction;

        public ReactionContactsCP(ReactionContacts reaction)
        {
            this.reaction = reaction;
            // This subscribes before the panel is built, so a reset raised at any time unlinks
            // every account through OnReset.
            this.reaction.ResettingPrefs += this.OnReset;

            InitializeComponent();

            UpdateActiveAccountsList();
        }

        public void UpdateActiveAccountsList()
        {
            // remove obsolete accounts
            foreach (ReactionContactsListItem listItem in activeAccountsPanel.Children)
            {
                // Handlers are detached before the items are dropped, so removed list items no
                // longer call back into this panel.
                listItem.RemoveAccount -= this.OnRemoveAccount;
            }
            activeAccountsPanel.Children.Clear();

            // add accounts
            foreach (string account in reaction.Accounts)
            {
                var listItem = new ReactionContactsListItem(account);
                this.activeAccountsPanel.Children.Add(listItem);

                listItem.RemoveAccount += this.OnRemoveAccount;
            }

            // don't display the accounts panel if there are no accounts
            activeAccountsPanel.Visibility = reaction.Accounts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // when reseting
        // remove all the accounts
        public void OnReset()
        {
            // The loop walks a copy of Accounts, so each account is requested once even if the
            // revoke callbacks run asynchronously or a revoke fails.
            foreach (string account in reaction.Accounts.ToList())
            {
                this.RequestRemoveAccount(account);
            }
            // Stored Google data is cleaned after every account has been requested for revocation.
            GoogleUtils.CleanGoogleFolder();
        }

        // when sender requests to remove an account
        public void OnRemoveAccount(string account)
        {
            this.RequestRemoveAccount(account);
        }

        // when a new account is requested to be added
        public void RequestContacts(string userName)
        {
            GoogleUtils.RequestAuthAndRetrieveContacts(userName, OnRequestContactsSuccessful, OnRequestContactsFailed);
        }

        // when requesting auth and user contacts succeeded for a particular account
        private void OnRequestContactsSuccessful(List<Contact> list, string userName)
        {
            // Contacts are stored before the account is listed. The Contains check keeps a refresh
            // of an existing account from adding it twice.
            this.reaction.UpdateContactsOfAccount(list, userName);
            if (!this.reaction.Accounts.Contains(userName))
            {
                this.reaction.Accounts.Add(userName);
            }
            this.reaction.SavePrefs();

            this.UpdateActiveAccountsList();
        }

        // when want to request contacts for all accounts
        public void RequestAllContacts()
        {
            if(reaction.Accounts != null)
            { 
                // Each account gets its own auth and fetch. On success it is re-saved and the list
                // is rebuilt.
                foreach(string accName in reaction.Accounts)
                {
                    this.RequestContacts(accName);
                }
            }
        }

        // when requesting contacts failed for any reason
        private void OnRequestContactsFailed(string error)
        {
            MessageBox.Show("Failed to retrieve contacts: " + error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void RequestRemoveAccount(string account)
        {
            GoogleUtils.RevokeCredential(account, OnRequestRemoveAccountSuccessful, OnRequestRemoveAccountFailed);
        }

        // when request to remove account is successful
        private void OnRequestRemoveAccountSuccessful(string account)
        {
            // Local contacts and the account entry are dropped only after the credential revoke
            // succeeds. A failed revoke keeps both.
            this.reaction.RemoveContactsOfAccount(account);
            this.reaction.Accounts.Remove(account);
            this.reaction.SavePrefs();

            this.UpdateActiveAccountsList();
        }

        // when request to remove account has error
        private void OnRequestRemoveAccountFailed(string error)
        {
            MessageBox.Show("There has been an error removing account." + error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public UserControl GetCPInterface()
        {
            return this;
        }

        public void Save()
        {
            Thyme.Saving.SavePref(reaction.Prefs);
        }

        private void OnAddAccount(object sender, EventArgs e)
        {
            // come up a unique name for an account
            string accName;
            // The count starts at the number of linked accounts plus one, and the loop steps
            // upward until the name is free. The first account gets the bare name, and later ones
            // get a suffix such as " 2".
            int addition = ((ReactionContactsPrefs) this.reaction.Prefs).GoogleAccountsList.Count + 1;

            do
            {
                accName = Environment.UserName + "'s contacts";
                if(addition > 1)
                {
                    accName += " " + addition;
                }
                addition++;
            } while (this.reaction.Accounts.Contains(accName));

            this.RequestContacts(accName);

        }

    }

}
