/*
 * Offers user-defined text snippets and the current date and time as selectable replies.
 * UpdateTriggers builds three triggers from the prefs, and each trigger's group picks a case in
 * Reply. Reply builds replies whose payload is the text to output, and Select or the Focus actions
 * paste or copy that payload. ReactionSnippetsPrefs holds the pairs, the prefix keyword and the
 * paste flag, and saves and loads them. The control panel and its list items edit the same
 * SnippetPair objects the prefs list holds, then rebuild that list from the panel's children and
 * save.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using static ThymeApp.Thyme;

namespace ThymeApp
{
    // ---------------------------------------------------------
    // SNIPPET REACTION
    // ---------------------------------------------------------
    public class ReactionSnippets : ReactionBase
    {
        public override void Init()
        {
            DisplayName = "Snippets";
            DisplayDescription = "Associate short texts to longer ones.";
            InternalName = "snippets";
            IsPremiumFeature = true;
        }

        /// <summary>
        /// A keyword made only of whitespace counts as unset, so "  " falls back to the trigger
        /// that has no key.
        /// </summary>
        public bool IsUsingPrefixKeyword => !string.IsNullOrWhiteSpace(((ReactionSnippetsPrefs)Prefs).SnippetPrefixKeyword);
        public string SnippetPrefixKeyword => ((ReactionSnippetsPrefs)Prefs).SnippetPrefixKeyword;
        public bool PasteSnippetWhenSelected => ((ReactionSnippetsPrefs)Prefs).PasteSnippetWhenSelected;
        public List<SnippetPair> SnippetPairs => ((ReactionSnippetsPrefs)Prefs).SnippetPairs;

        /// <summary>
        /// The group numbers 0, 1 and 2 set here are the cases Reply switches on, so the two must
        /// be changed together.
        /// </summary>
        public override void UpdateTriggers()
        {
            RTrigger t0;
            // With a keyword such as "sn ", TrimEnd gives "sn", so the trigger fires on input
            // starting with "sn". With no keyword, t0 keeps the default key settings and only
            // raises the priority.
            if (IsUsingPrefixKeyword)
                t0 = new RTrigger(SnippetPrefixKeyword.TrimEnd(), RTrigger.KeyType.InputStartsWithKeyWord, RPriority.High, group: 0);
            else
                t0 = new RTrigger { priority = RPriority.High };
            // "Today" and "Now" must match the whole input. They use separate groups so Reply can
            // tell which one fired and order its replies.
            RTrigger t1 = new RTrigger("Today", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, group: 1);
            RTrigger t2 = new RTrigger("Now", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, group: 2);
            SetTriggers(new RTrigger[] { t0, t1, t2 });
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            switch (activeTrigger.group)
            {
                case 0: // Snippet match
                    // Strips the leading keyword so that only the text after it is searched.
                    if (IsUsingPrefixKeyword) inputString = Utils.TrimInitialWord(inputString, SnippetPrefixKeyword.TrimEnd());

                    // Matches case-insensitively when the input is a substring of the key, and
                    // every matching pair adds one reply. For example, "ad" matches both "Address"
                    // and "headline". Empty input matches every key, because Contains("") is true.
                    foreach (SnippetPair sp in SnippetPairs)
                        if (sp.Key.ToLower().Contains(inputString.ToLower()))
                        {
                            // The snippet value is passed both as the first argument and as the
                            // payload, with the key as the second. Select and Focus read the
                            // payload as the text to output.
                            RReply reply = new RReply(sp.Value, sp.Key, ReactionIcon, activeTrigger.priority, sp.Value, this, RAction.Select);
                            targetList.Add(reply);
                        }
                    break;

                case 1: // Date
                case 2:
                    // The date part comes from DateTime.Now.Date and the time from a second read
                    // of DateTime.Now. Both use the current culture's short formats, and the
                    // combined reply joins them with one space.
                    DateTime now = DateTime.Now;
                    now = now.Date;
                    string date = now.ToShortDateString();
                    now = DateTime.Now;
                    string time = now.ToShortTimeString();
                    string datetime = date + " " + time;
                    RReply dReply0 = new RReply(date, "Select to copy to clipboard", ReactionIcon, activeTrigger.priority, date, this, RAction.Select);
                    RReply dReply1 = new RReply(time, "Select to copy to clipboard", ReactionIcon, activeTrigger.priority, time, this, RAction.Select);
                    RReply dReply2 = new RReply(datetime, "Select to copy to clipboard", ReactionIcon, activeTrigger.priority, datetime, this, RAction.Select);
                    // For "Today" (group 1) the date comes first and then the time. For "Now"
                    // (group 2) the time comes first. The combined date and time is always third.
                    targetList.Add((activeTrigger.group == 1 ? dReply0 : dReply1));
                    targetList.Add((activeTrigger.group == 1 ? dReply1 : dReply0));
                    targetList.Add(dReply2);
                    break;
            }
        }

        #region Events
        /// <summary>
        /// The payload is the snippet or date text set in Reply. The PasteSnippetWhenSelected pref
        /// decides whether it is pasted or only copied.
        /// </summary>
        public override bool Select(RReply reply)
        {
            string output = reply.payload as string;
            if (PasteSnippetWhenSelected)
                Utils.SimulatePaste(output);
            else Utils.CopyToClipboard(output);
            return true;
        }

        /// <summary>
        /// Offers both paste and copy no matter what the pref says. Each action calls the named
        /// Utils method by reflection-style delegate, with the output as its only argument.
        /// </summary>
        public override List<RFocusFunction> Focus(RReply reply)
        {
            string output = reply.payload as string;
            List<RFocusFunction> returnVal = new List<RFocusFunction>();
            returnVal.Add(new RFocusFunction("Paste", new EventDelegate(nameof(Utils.SimulatePaste), typeof(Utils), new object[] { output })));
            returnVal.Add(new RFocusFunction("Copy to Clipboard", new EventDelegate(nameof(Utils.CopyToClipboard), typeof(Utils), new object[] { output })));
            return returnVal;
        }

        public override void OnPrefChanged(string propertyName)
        {
            UpdateTriggers();
        }
        #endregion

        #region Preferences
        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionSnippetsCP(this);
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionSnippetsPrefs();
        }
        #endregion
    }

    /// <summary>
    /// The fields are mutable and are edited in place by the list item model. That is how edits in
    /// the control panel reach the prefs list without copying.
    /// </summary>
    [Serializable]
    public class SnippetPair
    {

        public string Key = null;
        public string Value = null;

        public SnippetPair(string snippetKey, string content)
        {
            Key = snippetKey;
            Value = content;
        }
    }

    // ---------------------------------------------------------
    // SNIPPET PREFERENCES
    // ---------------------------------------------------------
    [Serializable]
    public class ReactionSnippetsPrefs : RPrefsBase
    {
        private List<SnippetPair> _snippetPairs = null;
        private string _snippetPrefixKeyword = null;
        private bool _pasteSnippetWhenSelected = false;

        public List<SnippetPair> SnippetPairs
        {
            get => _snippetPairs;
            // ApplyPref fires only when a different list instance is assigned. Clear and Add on
            // the existing list, as the control panel does, do not raise it.
            set { if (_snippetPairs != value) { _snippetPairs = value; ApplyPref(nameof(SnippetPairs)); } }
        }
        public string SnippetPrefixKeyword
        {
            get => _snippetPrefixKeyword;
            set { if (_snippetPrefixKeyword != value) { _snippetPrefixKeyword = value; ApplyPref(nameof(SnippetPrefixKeyword)); } }
        }
        public bool PasteSnippetWhenSelected
        {
            get => _pasteSnippetWhenSelected;
            set { if (_pasteSnippetWhenSelected != value) { _pasteSnippetWhenSelected = value; ApplyPref(nameof(PasteSnippetWhenSelected)); } }
        }
        public override string GetFileName() => "ReactionSnippets";

        public override void LoadData(SaveFile sf)
        {
            // The defaults apply when a key is absent: an empty list, an empty keyword, and paste
            // enabled. Note that paste defaults to true here, unlike the field's initial false.
            SnippetPairs = SaveFile.Read(sf, "snippetData", new List<SnippetPair>());
            SnippetPrefixKeyword = SaveFile.Read(sf, "snippetPrefixKeyword", "");
            PasteSnippetWhenSelected = SaveFile.Read(sf, "pasteSnippetWhenSelected", true);
        }

        public override SaveFile SaveData()
        {
            SaveFile sf = new SaveFile();
            SaveFile.Write(sf, "snippetData", SnippetPairs);
            SaveFile.Write(sf, "snippetPrefixKeyword", SnippetPrefixKeyword);
            SaveFile.Write(sf, "pasteSnippetWhenSelected", PasteSnippetWhenSelected);
            return sf;
        }
    }

    // ---------------------------------------------------------
    // SNIPPET CONTROL PANEL
    // ---------------------------------------------------------
    public partial class ReactionSnippetsCP : UserControl, IRControlPanel
    {
        private ReactionSnippets reaction;

        /// <summary>
        /// The reset subscription clears the panel when prefs are reset. The bindings in the markup
        /// use the prefs object as their data context.
        /// </summary>
        public ReactionSnippetsCP(ReactionSnippets reaction)
        {
            InitializeComponent();
            this.reaction = reaction;
            reaction.ResettingPrefs += OnReactionResetting;
            DataContext = reaction.Prefs;
            LoadItemsFromPrefs();
        }

        private void LoadItemsFromPrefs()
        {
            snippetsPanel.Children.Clear();
            foreach (SnippetPair sp in reaction.SnippetPairs)
                AddSnippetItem(sp);
            // The panel is hidden when there are no snippets and visible otherwise.
            snippetsPanel.Visibility = (snippetsPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Hidden);
        }

        public ReactionSnippetsCPListItem AddSnippetItem(SnippetPair pair, bool focus = false)
        {
            ReactionSnippetsCPListItem item = new ReactionSnippetsCPListItem(pair, focus);
            item.SnippetChanged += OnSnippetChanged;
            item.SnippetDeleted += OnSnippetDeleted;
            snippetsPanel.Children.Add(item);
            snippetsPanel.Visibility = Visibility.Visible;
            return item;
        }

        #region Events
        public void OnReactionResetting()
        {
            snippetsPanel.Children.Clear();
            snippetsPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Rebuilds the prefs list in panel order from each item's current pair, then saves.
        /// Because the items share the same pair instances, this mainly drops deleted items and
        /// keeps the order.
        /// </summary>
        private void SetPrefsFromItems()
        {
            reaction.SnippetPairs.Clear();
            foreach (ReactionSnippetsCPListItem item in snippetsPanel.Children)
                reaction.SnippetPairs.Add(item.CurrentSnippetPair);
            Saves.SavePref(reaction.Prefs);
        }

        public void OnAddSnippetPressed(object obj, EventArgs e)
        {
            // The new pair is added to the prefs before its item is created. The item gets focus,
            // so "key" is selected and ready to be typed over.
            SnippetPair sp = new SnippetPair("key", "value");
            reaction.SnippetPairs.Add(sp);
            AddSnippetItem(sp, true);
            Saves.SavePref(reaction.Prefs);
        }

        public void OnSnippetChanged(SnippetPair pair)
        {
            SetPrefsFromItems();
        }

        public void OnSnippetDeleted(SnippetPair pair)
        {
            // OnDeletePressed has already removed the item from the panel, so the count here
            // reflects only the remaining snippets.
            snippetsPanel.Visibility = (snippetsPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Hidden);
            SetPrefsFromItems();
        }
        #endregion

        #region Interface
        public UserControl GetCPInterface() => this;

        public void Save()
        {
            Saves.SavePref(reaction.Prefs);
        }
        #endregion
    }

    // ---------------------------------------------------------
    // SNIPPET CONTROL PANEL LIST ITEM
    // ---------------------------------------------------------
    public partial class ReactionSnippetsCPListItem : UserControl
    {
        private ReactionSnippetsCPListItemModel model;
        public Action<SnippetPair> SnippetChanged;
        public Action<SnippetPair> SnippetDeleted;

        public SnippetPair CurrentSnippetPair { get => model.SnippetPair; set => model.SnippetPair = value; }

        public ReactionSnippetsCPListItem(SnippetPair pair, bool focusOnLoaded = false)
        {
            InitializeComponent();
            model = new ReactionSnippetsCPListItemModel { SnippetPair = pair };
            model.PropertyChanged += OnPropertyChanged;
            this.DataContext = model;
            // Selects all text only when focus arrives while Tab is down. A mouse click keeps the
            // normal caret placement.
            snippetKey.GotKeyboardFocus += (sender, e) => 
            {
                if (Input.IsKeyDown(System.Windows.Input.Key.Tab))
                    snippetKey.SelectAll();
            };
            snippetValue.GotKeyboardFocus += (sender, e) =>
            {
                if (Input.IsKeyDown(System.Windows.Input.Key.Tab))
                    snippetValue.SelectAll();
            };

            // Only newly added items request focus. Items loaded from prefs do not take it.
            if (focusOnLoaded)
                this.Loaded += (sender, e) =>
                {
                    snippetKey.Focus();
                    snippetKey.SelectAll();
                };

        }

        /// <summary>
        /// Any model property change, to the key or the value, tells the panel to resync and save
        /// the prefs.
        /// </summary>
        private void OnPropertyChanged(object obj, EventArgs e)
        {
            SnippetChanged?.Invoke(CurrentSnippetPair);
        }

        public void OnDeletePressed(object sender, EventArgs e)
        {
            (Parent as Panel).Children.Remove(this);
            // Raised after the item is removed from its parent, so that SetPrefsFromItems no
            // longer sees this item.
            SnippetDeleted?.Invoke(CurrentSnippetPair);
        }
    }

    // ---------------------------------------------------------
    // SNIPPET CONTROL PANEL LIST ITEM MODEL
    // ---------------------------------------------------------
    public class ReactionSnippetsCPListItemModel : ObservableObject
    {
        /// <summary>
        /// SnippetKey and SnippetValue write straight into the shared SnippetPair and raise change
        /// notifications. Those notifications reach the panel through the list item's
        /// OnPropertyChanged handler.
        /// </summary>
        public SnippetPair _snippetPair = null;
        public SnippetPair SnippetPair
        {
            get => _snippetPair;
            set { if (_snippetPair != value) { _snippetPair = value; OnPropertyChanged(nameof(SnippetPair)); } }
        }
        public string SnippetKey
        {
            get => _snippetPair.Key;
            set { if (_snippetPair.Key != value) { _snippetPair.Key = value; OnPropertyChanged(nameof(SnippetKey)); } }
        }
        public string SnippetValue
        {
            get => _snippetPair.Value;
            set { if (_snippetPair.Value != value) { _snippetPair.Value = value; OnPropertyChanged(nameof(SnippetValue)); } }
        }
    }
}
