using System;
using System.Collections.Generic;

namespace ThymeApp
{
    /// <summary>
    /// A person of an address book.
    /// </summary>
    [Serializable]
    public class Contact
    {
        public string name;
        public List<string> emails = new List<string>();
        public List<string> phones = new List<string>();
    }

    /// <summary>
    /// The connected Google accounts and the contacts last downloaded from each. Saved locally:
    /// the tokens they belong to are this machine's.
    /// </summary>
    [Serializable]
    public class ReactionContactsPrefs : RPrefsBase
    {
        public List<string> GoogleAccountsList { get; private set; } = new List<string>();
        public Dictionary<string, List<Contact>> ContactsOfAccount { get; private set; } = new Dictionary<string, List<Contact>>();

        public override string GetFileName() => "ReactionContacts";

        public override bool IsGlobal() => false;

        public override void LoadData(SaveFile sf)
        {
            GoogleAccountsList = SaveFile.Read(sf, "googleAccounts", new List<string>());
            ContactsOfAccount = SaveFile.Read(sf, "contacts", new Dictionary<string, List<Contact>>());
        }

        public override SaveFile SaveData()
        {
            SaveFile sf = new SaveFile();
            SaveFile.Write(sf, "googleAccounts", GoogleAccountsList);
            SaveFile.Write(sf, "contacts", ContactsOfAccount);
            return sf;
        }
    }
}
