/*
 * Holds serializable user data: hotkeys pairing a key combination with an action text, text
 * expansions keyed by a word, and an observable collection that relays item property changes.
 * ThymeTextExpansion raises PropertyChanged through its IObservableItem base when Keyword or
 * Expansion changes. ThymeObservableCollection subscribes to that event for items it gains and
 * unsubscribes for items it loses. It answers each item change with a Reset notification, so bound
 * views refresh the whole list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ThymeApp
{
    [Serializable()]
    public class ThymeHotkey
    {
        public KeysCombination      combination;
        public ThymeAutoAction      actionToExecute;
        public bool performSilently;

        /// <summary>
        /// Excluded from serialization, so a deserialized hotkey, like one from any constructor
        /// here, starts with false.
        /// </summary>
        [NonSerialized]
        public bool isHooked;

        public ThymeHotkey()
        {
            actionToExecute = new ThymeAutoAction("", AutoActionType.TextBased);
            combination = new KeysCombination();
        }

        public ThymeHotkey(string textToInsert)
        {
            actionToExecute = new ThymeAutoAction(textToInsert, AutoActionType.TextBased);
            combination = new KeysCombination();
        }

        public ThymeHotkey(KeysCombination combination, ThymeAutoAction actionToExecute)
        {
            this.combination = combination;
            this.actionToExecute = actionToExecute;
        }

        /// <summary>
        /// Copies the combination and action through their copy constructors; a null action stays
        /// null, and isHooked is not carried over.
        /// </summary>
        public ThymeHotkey(ThymeHotkey other)
        {
            this.combination = new KeysCombination(other.combination);
            if(other.actionToExecute != null)
            {
                this.actionToExecute = new ThymeAutoAction(other.actionToExecute);
            }
   
            this.performSilently = other.performSilently;
        }

        public override string ToString()
        {
            // Lists each modifier followed by " + ", then the key: modifiers [LeftCtrl, LeftAlt]
            // with key K give "Hotkey: LeftCtrl + LeftAlt + K".
            var returnString = "Hotkey: ";
            foreach(var modifierKey in combination.modifierKeys)
            {
                returnString += modifierKey.ToString() + " + ";
            }

            returnString += combination.key.ToString();
            return returnString;
        }
    }

    [Serializable()]
    public class ThymeAutoAction
    {
        public AutoActionType actionType;
        public string actionText;

        public ThymeAutoAction(string text, AutoActionType type = AutoActionType.TextBased)
        {
            this.actionText = text;
            this.actionType = type;
        }

        public ThymeAutoAction(ThymeAutoAction other)
        {
            this.actionType = other.actionType;
            this.actionText = other.actionText;
        }
    }

    [Serializable()]
    public class ThymeTextExpansion : IObservableItem
    {
        /// <summary>
        /// Public backing fields; writing them directly skips the PropertyChanged notification the
        /// properties raise.
        /// </summary>
        public string _keyword;
        public string _expansion;

        public string Keyword
        {
            get
            {
                return this._keyword;
            }
            set
            {
                // Notifies only on an actual change, so assigning the same text raises nothing.
                if (this._keyword != value)
                {
                    this._keyword = value;
                    OnPropertyChanged("Keyword");
                }
            }
        }

        public string Expansion
        {
            get
            {
                return this._expansion;
            }
            set
            {
                if (this._expansion != value)
                {
                    this._expansion = value;
                    OnPropertyChanged("Expansion");
                }
            }
        }

        public bool KeyMatches(string input)
        {
            // Case-insensitive and untrimmed, with null and empty treated alike: keyword "Sig"
            // matches "sig", and a null keyword matches "".
            return Utils.StringEquals(this._keyword, input, false, false);
        }
    }
    

    [Serializable()]
    public class ThymeObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T> where T : IObservableItem
    {
        public ThymeObservableCollection()
        { 
            
        }

        public ThymeObservableCollection(List<T> fromList)
        {
            // A null list leaves the collection empty; otherwise items go through Add, so
            // OnCollectionChanged hooks up each one.
            if(fromList == null)
            {
                return;
            }

            foreach (T item in fromList)
            {
                Add(item);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Move and Reset need no subscription change and are only forwarded, including the
            // Reset raised by ItemPropertyChanged.
            if (e.Action == NotifyCollectionChangedAction.Add)
                RegisterPropertyChanged(e.NewItems);
            else if (e.Action == NotifyCollectionChangedAction.Remove)
                UnRegisterPropertyChanged(e.OldItems);
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                UnRegisterPropertyChanged(e.OldItems);
                RegisterPropertyChanged(e.NewItems);
            }
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            // Unsubscribes before clearing because the Reset raised by ClearItems carries no old
            // items to unsubscribe from.
            UnRegisterPropertyChanged(this);
            base.ClearItems();
        }

        private void RegisterPropertyChanged(System.Collections.IList items)
        {
            foreach (IObservableItem item in items)
            {
                if (item != null)
                {
                    item.PropertyChanged += new PropertyChangedEventHandler(ItemPropertyChanged);
                }
            }
        }

        private void UnRegisterPropertyChanged(System.Collections.IList items)
        {
            foreach (IObservableItem item in items)
            {
                if (item != null)
                {
                    item.PropertyChanged -= ItemPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Any property change on any item is reported as a Reset of the whole collection.
        /// </summary>
        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //This will get called when the property of an object inside the collection changes.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }


    /// <summary>
    /// An abstract class, not an interface, so T in ThymeObservableCollection must derive from it.
    /// </summary>
    [Serializable()]
    public abstract class IObservableItem
    {
        /// <summary>
        /// The event's backing delegate is kept out of serialization, so subscribers such as a
        /// collection are not written out and a deserialized item starts with none.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }
    }
}
