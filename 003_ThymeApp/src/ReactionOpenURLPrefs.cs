/*
 * Keeps the user's URL entries for a ReactionOpenURL and persists them under the "openURLData" key
 * of a SaveFile. LoadData reads the stored list, using an empty list when none is stored. It wraps
 * the list in an observable collection and gives each entry its icon from the owning reaction.
 * SaveData writes a plain list copy back. Assigning the collection subscribes to its changes, so
 * any edit to the entries calls ApplyPref.
 */
using System;
using System.Linq;

namespace ThymeApp
{
    [Serializable]
    public class ReactionOpenURLPrefs : RPrefsBase
    {
        private ReactionOpenURL reaction;
        private ThymeObservableCollection<ReactionOpenURLData> _userUrlData;
        public ThymeObservableCollection<ReactionOpenURLData> UserUrlDataList
        {
            get { return _userUrlData; }
            set
            {
                if (_userUrlData != value)
                {
                    _userUrlData = value;
                    // Each change to the new collection's contents calls ApplyPref; the call after
                    // it covers the assignment itself.
                    value.CollectionChanged += (sender, e) => ApplyPref(nameof(UserUrlDataList));
                    ApplyPref(nameof(UserUrlDataList));
                }
            }
        }

        public ReactionOpenURLPrefs(ReactionOpenURL _reaction)
        {
            reaction = _reaction;
        }

        public override string GetFileName()
        {
            return "ReactionOpenURL";
        }

        public override void LoadData(SaveFile sf)
        {
            UserUrlDataList = new ThymeObservableCollection<ReactionOpenURLData>(SaveFile.Read(sf, "openURLData", new System.Collections.Generic.List<ReactionOpenURLData>()));
            foreach (ReactionOpenURLData data in UserUrlDataList)
            {
                // Relies on the reaction passed to the constructor, so the object must be built
                // with its owner before loading.
                data.SetIcon(reaction);
            }
        }

        public override SaveFile SaveData()
        {
            SaveFile sf = new SaveFile();
            SaveFile.Write(sf, "openURLData", UserUrlDataList.ToList());
            return sf;
        }
    }
}
