/*
 * Holds the main application settings and keeps them in step with a SaveFile. LoadData pushes each
 * stored value, or a built-in default, through the property setters, and SaveData writes the same
 * keys back. Setters route changes through ApplyPref, so loading also notifies listeners, and
 * several setters skip notification when the value is unchanged. Disabled reactions live in a
 * read-only list that ToggleReactionStatus replaces whole. Two value converters map the reaction
 * focus key to booleans, so two bound controls can choose between Tab and LeftShift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace ThymeApp
{
    public class ThymePref : PrefsBase
    {
        private int _displayedItems;
        public int DisplayedItems
        {
            get { return _displayedItems; }
            set
            {
                // The equality check runs on the value returned by Utils.Clamp with bounds 3 and
                // 50. Both the comparison and the stored value use that result, so a write that
                // clamps to the current value raises no notification.
                value = Utils.Clamp(value, 3, 50);
                if (value == _displayedItems)
                    return;
                _displayedItems = value;
                ApplyPref(nameof(DisplayedItems));
            }
        }

        private KeysCombination _mainActivationCombination;
        public KeysCombination MainActivationCombination
        {
            get { return _mainActivationCombination; }
            set
            {
                // Notification is skipped when == reports the new combination equal to the stored
                // one, under whatever equality KeysCombination defines.
                if (value == _mainActivationCombination)
                    return;
                _mainActivationCombination = value;
                ApplyPref(nameof(MainActivationCombination));
            }
        }
        private KeysCombination _magnifyCombination;
        public KeysCombination MagnifyCombination
        {
            get { return _magnifyCombination; }
            set
            {
                if (value == _magnifyCombination)
                    return;
                _magnifyCombination = value;
                ApplyPref(nameof(MagnifyCombination));
            }
        }
        /// <summary>
        /// Text forms of the two combinations, computed on each read; ApplyPref is only ever called
        /// with the combination property names, not these.
        /// </summary>
        public string MainActivationCombinationString => MainActivationCombination.ToString();
        public string MagnifyCombinationString => MagnifyCombination.ToString();
        
        /// <summary>
        /// Plain auto-property: assigning it, including from LoadData, raises no notification.
        /// </summary>
        public string CurrentThemeName { get; set; }

        public List<ThymeHotkey> _userHotkeys = null;
        /// <summary>
        /// Created empty on first read, so callers never get null; the protected setter, used by
        /// LoadData, replaces the list without notifying.
        /// </summary>
        public List<ThymeHotkey> UserHotkeys
        {
            get
            {
                if (_userHotkeys == null)
                    _userHotkeys = new List<ThymeHotkey>();
                return _userHotkeys;
            }
            protected set { _userHotkeys = value; }
        }
        
        public ThymeObservableCollection<ThymeTextExpansion> _textExpansions = null;
        public ThymeObservableCollection<ThymeTextExpansion> TextExpansions
        {
            get
            {
                if (_textExpansions == null)
                    _textExpansions = new ThymeObservableCollection<ThymeTextExpansion>();
                return _textExpansions;
            }
            protected set
            {
                // Each assignment subscribes to the new collection, so any later change to its
                // contents raises ApplyPref for TextExpansions; the call after the subscription
                // notifies once for the swap itself.
                _textExpansions = value;
                _textExpansions.CollectionChanged += (sender, e) =>
                {
                    ApplyPref(nameof(TextExpansions));
                };
                ApplyPref(nameof(TextExpansions));
            }
        }

        private Key _reactionFocusKey;
        public Key ReactionFocusKey
        {
            get { return _reactionFocusKey; }
            set
            {
                if (value == _reactionFocusKey)
                    return;
                _reactionFocusKey = value;
                ApplyPref(nameof(ReactionFocusKey));
            }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<DisabledReactionInfo> _disabledReactions;
        public System.Collections.ObjectModel.ReadOnlyCollection<DisabledReactionInfo> DisabledReactions
        {
            get { return _disabledReactions; }
            // No equality guard here, and ToggleReactionStatus always assigns a new list, so every
            // toggle notifies.
            set
            {
                _disabledReactions = value;
                ApplyPref(nameof(DisabledReactions));
            }
        }

        /// <summary>
        /// Copies the read-only list, edits the copy and assigns it back, so anyone holding the old
        /// collection never sees it change. Activating removes every entry with that name.
        /// Deactivating adds an entry only when the name is absent, so a second disable keeps the
        /// first entry's automatic flag: disabling "A" twice leaves one "A" entry. Needs
        /// DisabledReactions already assigned, which LoadData does with an empty default.
        /// </summary>
        public void ToggleReactionStatus(string reactionName, bool activate, bool isAutomaticallyDisable = false)
        {
            var newList = DisabledReactions.ToList();
            if (activate)
                newList.RemoveAll(s => s.ReactionName == reactionName);
            else if (!newList.Any(s => s.ReactionName == reactionName))
                newList.Add(new DisabledReactionInfo(reactionName, isAutomaticallyDisable));

            DisabledReactions = newList.AsReadOnly();
        }

        private bool _openThymeAtStartup;
        public bool OpenThymeAtStartup
        {
            get { return _openThymeAtStartup; }
            set
            {
                // No equality guard on these boolean settings: every assignment, including from
                // LoadData, calls ApplyPref.
                _openThymeAtStartup = value;
                ApplyPref(nameof(OpenThymeAtStartup));
            }
        }

        private bool _activateUsagePrioritySystem;
        public bool ActivateUsagePrioritySystem
        {
            get { return _activateUsagePrioritySystem; }
            set
            {
                _activateUsagePrioritySystem = value;
                ApplyPref(nameof(ActivateUsagePrioritySystem));
            }
        }

        private bool _showThymeIconOnSearchBox;
        public bool ShowThymeIconOnSearchBox
        {
            get { return _showThymeIconOnSearchBox; }
            set
            {
                _showThymeIconOnSearchBox = value;
                ApplyPref(nameof(ShowThymeIconOnSearchBox));
            }
        }

        private bool _useExactMatchOnly;
        /// <summary>
        /// Turns off the fuzzy matching of the settings search.
        /// </summary>
        public bool UseExactMatchOnly
        {
            get { return _useExactMatchOnly; }
            set
            {
                if (value == _useExactMatchOnly)
                    return;
                _useExactMatchOnly = value;
                ApplyPref(nameof(UseExactMatchOnly));
            }
        }



        private bool _resetThymeOnNextStart;
        public bool ResetThymeOnNextStart
        {
            get { return _resetThymeOnNextStart; }
            set
            {
                if (value == _resetThymeOnNextStart)
                    return;
                _resetThymeOnNextStart = value;
                ApplyPref(nameof(ResetThymeOnNextStart));
            }
        }

        private string _currentThymeVersion;

        public string CurrentThymeVersion
        {
            get { return _currentThymeVersion; }
            set
            {
                // String == compares contents, so reassigning the same version text raises
                // nothing.
                if (value == _currentThymeVersion)
                    return;
                _currentThymeVersion = value;
                ApplyPref(nameof(CurrentThymeVersion));
            }
        }

        /// <summary>
        /// Each Read passes a default as its third argument, and every value goes through its
        /// setter. Guarded properties therefore notify only when the loaded value differs,
        /// unguarded ones always notify, and DisplayedItems is clamped on load. The keys "Hotkeys",
        /// "TextExpansions" and "DisabledReactionsInfo" are literals rather than property names and
        /// must match SaveData exactly.
        /// </summary>
        public override void LoadData(SaveFile sf)
        {
            DisplayedItems = SaveFile.Read(sf, nameof(DisplayedItems), 15);
            MainActivationCombination = SaveFile.Read(sf, nameof(MainActivationCombination), new KeysCombination(new List<Key> { Key.LeftAlt }, Key.Space));
            MagnifyCombination = SaveFile.Read(sf, nameof(MagnifyCombination), new KeysCombination(new List<Key> { Key.LeftAlt }, Key.L));
            ReactionFocusKey = SaveFile.Read(sf, nameof(ReactionFocusKey), Key.Tab);
            UserHotkeys = SaveFile.Read(sf, "Hotkeys", 
                new List<ThymeHotkey> { 
                    new ThymeHotkey(new KeysCombination(new List<Key> { Key.LWin, Key.LeftAlt }, Key.Space), new ThymeAutoAction("Clipboard", AutoActionType.TextBased))
                });
            // The stored list is wrapped in a new observable collection, so the TextExpansions
            // setter attaches its change handler to it.
            TextExpansions = new ThymeObservableCollection<ThymeTextExpansion>(SaveFile.Read<List<ThymeTextExpansion>>(sf, "TextExpansions", new List<ThymeTextExpansion>()));
            DisabledReactions = SaveFile.Read<System.Collections.ObjectModel.ReadOnlyCollection<DisabledReactionInfo>>(sf, "DisabledReactionsInfo", new System.Collections.ObjectModel.ReadOnlyCollection<DisabledReactionInfo>(new List<DisabledReactionInfo>()));
            CurrentThemeName = SaveFile.Read(sf, nameof(CurrentThemeName), "Thyme");
            OpenThymeAtStartup = SaveFile.Read(sf, nameof(OpenThymeAtStartup), true);
            ActivateUsagePrioritySystem = SaveFile.Read(sf, nameof(ActivateUsagePrioritySystem), true);
            ShowThymeIconOnSearchBox = SaveFile.Read(sf, nameof(ShowThymeIconOnSearchBox), true);
            UseExactMatchOnly = SaveFile.Read(sf, nameof(UseExactMatchOnly), false);
            ResetThymeOnNextStart = SaveFile.Read(sf, nameof(ResetThymeOnNextStart), false);
            CurrentThymeVersion = SaveFile.Read(sf, nameof(CurrentThymeVersion), "None");
        }

        public override SaveFile SaveData()
        {
            var sf = new SaveFile();
            SaveFile.Write(sf, nameof(DisplayedItems), DisplayedItems);
            SaveFile.Write(sf, nameof(MainActivationCombination), MainActivationCombination);
            SaveFile.Write(sf, nameof(MagnifyCombination), MagnifyCombination);
            SaveFile.Write(sf, nameof(ReactionFocusKey), ReactionFocusKey);
            SaveFile.Write(sf, "Hotkeys", UserHotkeys);
            // Written as a plain List, the same type LoadData reads back under this key.
            SaveFile.Write(sf, "TextExpansions", TextExpansions.ToList());
            SaveFile.Write(sf, "DisabledReactionsInfo", DisabledReactions);
            SaveFile.Write(sf, nameof(CurrentThemeName), CurrentThemeName);
            SaveFile.Write(sf, nameof(OpenThymeAtStartup), OpenThymeAtStartup);
            SaveFile.Write(sf, nameof(ActivateUsagePrioritySystem), ActivateUsagePrioritySystem);
            SaveFile.Write(sf, nameof(ShowThymeIconOnSearchBox), ShowThymeIconOnSearchBox);
            SaveFile.Write(sf, nameof(UseExactMatchOnly), UseExactMatchOnly);
            SaveFile.Write(sf, nameof(ResetThymeOnNextStart), ResetThymeOnNextStart);
            SaveFile.Write(sf, nameof(CurrentThymeVersion), CurrentThymeVersion);
            return sf;
        }

        public override string GetFileName()
        {
            return "ThymePrefs";
        }
    }

    public class IsTabKeyToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // value must be a boxed Key, since the cast throws on anything else; only Tab maps to
            // true.
            if ((Key)value == Key.Tab)
                return true;
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unchecking yields LeftShift, the key IsShiftKeyToBoolConverter maps to true, so the
            // two converters keep the bound key on one of those two values.
            if ((bool)value)
                return Key.Tab;
            else
                return Key.LeftShift;
        }
    }

    public class IsShiftKeyToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((Key)value == Key.LeftShift)
                return true;
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Mirrors IsTabKeyToBoolConverter: false falls back to Tab.
            if ((bool)value)
                return Key.LeftShift;
            else
                return Key.Tab;
        }
    }
}
