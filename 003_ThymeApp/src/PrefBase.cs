/*
 * Base for preference sets: subclasses name their file and convert to and from a SaveFile, and
 * send each setting change through ApplyPref, which reports the property name to two listener
 * channels. DisabledReactionInfo is a serializable record of one disabled reaction.
 */
using System;
using System.Windows;
using ThymeApp.UI;

namespace ThymeApp
{
    public abstract class PrefsBase : ObservableObject, ISavable
    {
        public Action<string> PrefChanged;

        public abstract string GetFileName();
        public abstract void LoadData(SaveFile sf);
        public abstract SaveFile SaveData();

        /// <summary>
        /// Runs the PrefChanged delegate before PropertyChanged; with no delegate attached, only
        /// the binding event fires.
        /// </summary>
        public void ApplyPref(string propertyName)
        {
            PrefChanged?.Invoke(propertyName);
            OnPropertyChanged(propertyName);
        }

        public virtual bool IsGlobal()
        {
            return true;
        }

        public bool IsSavedInClearText()
        {
            return false;
        }
    }

    [Serializable]
    public class DisabledReactionInfo
    {
        public string ReactionName;
        public bool isAutomaticallyDisabledBecauseOfPremium;
        public DisabledReactionInfo(string _name, bool _isAutomaticallyDisabled = false)
        {
            this.ReactionName = _name;
            this.isAutomaticallyDisabledBecauseOfPremium = _isAutomaticallyDisabled;
        }
    }
}
