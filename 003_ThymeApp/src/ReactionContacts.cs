using System;
using System.Collections.Generic;
using System.Linq;

namespace ThymeApp
{
    /// <summary>
    /// Finds contacts of the connected Google accounts by name or address; selecting one copies
    /// its e-mail address. The panel connects, refreshes and removes accounts.
    /// </summary>
    public class ReactionContacts : ReactionBase
    {
        private ReactionContactsPrefs ContactsPrefs => (ReactionContactsPrefs)Prefs;

        public List<string> Accounts => ContactsPrefs.GoogleAccountsList;

        public override void Init()
        {
            DisplayName = "Contacts";
            DisplayDescription = "Find your contacts and copy their address or phone.";
            InternalName = "contacts";
        }

        public override void UpdateTriggers()
        {
            SetTriggers(new RTrigger());
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            string input = inputString.Trim();
            if (input.Length == 0)
                return;
            foreach (var (account, contacts) in ContactsPrefs.ContactsOfAccount)
            {
                foreach (Contact contact in contacts)
                {
                    if (targetList.IsFull)
                        return;
                    if (Utils.StringContains(contact.name, input) || contact.emails.Any(e => Utils.StringContains(e, input)))
                    {
                        string address = contact.emails.FirstOrDefault() ?? contact.phones.FirstOrDefault();
                        targetList.Add(new RReply(contact.name, (address == null ? "" : address + " - ") + account, ReactionIcon, activeTrigger.priority, contact, this, RAction.Select | RAction.Focus));
                    }
                }
            }
        }

        /// <summary>
        /// Copies the first e-mail address, or the first phone of a contact without one.
        /// </summary>
        public override bool Select(RReply reply)
        {
            Contact contact = (Contact)reply.payload;
            string address = contact.emails.FirstOrDefault() ?? contact.phones.FirstOrDefault();
            if (address != null)
                Utils.CopyToClipboard(address);
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply)
        {
            Contact contact = (Contact)reply.payload;
            List<RFocusFunction> functions = new List<RFocusFunction>();
            foreach (string address in contact.emails.Concat(contact.phones))
                functions.Add(new RFocusFunction("Copy " + address, new EventDelegate(nameof(Utils.CopyToClipboard), typeof(Utils), new object[] { address })));
            return functions;
        }

        /// <summary>
        /// Signs in to the account (the browser asks the first time) and downloads its contacts;
        /// the callbacks run on the UI thread.
        /// </summary>
        public void RequestContactsOfAccount(string account, Action<List<Contact>, string> onSuccess, Action<string> onFailure)
        {
            GoogleUtils.RequestAuthAndRetrieveContacts(account, onSuccess, onFailure);
        }

        /// <summary>
        /// The account leaves the list before this returns, which the panel's reset loop relies
        /// on; the sign-in is then revoked and the callbacks run on the UI thread.
        /// </summary>
        public void RequestRemoveAccount(string account, Action<string> onSuccess, Action<string> onFailure)
        {
            RemoveAccount(account);
            GoogleUtils.RevokeCredential(account, onSuccess, onFailure);
        }

        public void SetContactsOfAccount(List<Contact> contacts, string account)
        {
            if (!Accounts.Contains(account))
                Accounts.Add(account);
            ContactsPrefs.ContactsOfAccount[account] = contacts;
            Thyme.Saves.SavePref(Prefs);
        }

        public void RemoveAccount(string account)
        {
            if (Accounts.Remove(account) | ContactsPrefs.ContactsOfAccount.Remove(account))
                Thyme.Saves.SavePref(Prefs);
        }

        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionContactsCP(this);
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionContactsPrefs();
        }

        public override void OnPrefChanged(string propertyName)
        {
        }
    }
}
