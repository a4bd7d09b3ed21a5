/*
 * Holds the file explorer reaction's saved settings: ignored paths, keyword paths and Drive
 * account data. Each setter stores a value only when it differs from the current one, then calls
 * ApplyPref with the property's name. A newly assigned collection also gets a CollectionChanged
 * handler, so later additions and removals call ApplyPref as well. LoadData fills every property
 * through these setters from a SaveFile, and SaveData writes the same five keys back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ThymeApp
{
    [Serializable]
    public class ReactionFileExplorerPrefs : RPrefsBase
    {
        private ThymeObservableCollection<BindableString> _ignoredPathList;
        private ThymeObservableCollection<CustomPathData> _customPathList;
        private bool _hasGoogleDriveAccount;
        private string _googleDriveAccountName;
        private ObservableCollection<string> _googleDriveAccountsList;

        /// <summary>
        /// Folders and files left out of the index and of the results. An edit inside the list
        /// raises a change of the list, so it is saved like an added or removed entry.
        /// </summary>
        public ThymeObservableCollection<BindableString> IgnoredPathList
        {
            get => _ignoredPathList;
            set
            {
                // This is a reference comparison: assigning the same collection instance again
                // neither adds a second handler nor calls ApplyPref.
                if (_ignoredPathList != value)
                {
                    _ignoredPathList = value;
                    value.CollectionChanged += (sender, e) => ApplyPref(nameof(IgnoredPathList));
                    ApplyPref(nameof(IgnoredPathList));
                }
            }
        }

        public ThymeObservableCollection<CustomPathData> CustomPathList
        {
            get => _customPathList;
            set
            {
                if (_customPathList != value)
                {
                    _customPathList = value;
                    value.CollectionChanged += (sender, e) => ApplyPref(nameof(CustomPathList));
                    ApplyPref(nameof(CustomPathList));
                }
            }
        }

        public bool HasGoogleDriveAccount
        {
            get => _hasGoogleDriveAccount;
            // An unchanged value calls no ApplyPref, so setting the same flag twice reports one
            // change.
            set { if (_hasGoogleDriveAccount != value) { _hasGoogleDriveAccount = value; ApplyPref(nameof(HasGoogleDriveAccount)); } }
        }

        public string GoogleDriveAccountName
        {
            get => _googleDriveAccountName;
            // String inequality compares contents, so an equal name held in another string
            // instance changes nothing.
            set { if (_googleDriveAccountName != value) { _googleDriveAccountName = value; ApplyPref(nameof(GoogleDriveAccountName)); } }
        }

        /// <summary>
        /// The keys of the signed-in Drive accounts, restored silently at start-up.
        /// </summary>
        public ObservableCollection<string> GoogleDriveAccountsList
        {
            get => _googleDriveAccountsList;
            set
            {
                if (_googleDriveAccountsList != value)
                {
                    _googleDriveAccountsList = value;
                    value.CollectionChanged += (sender, e) => ApplyPref(nameof(GoogleDriveAccountsList));
                    ApplyPref(nameof(GoogleDriveAccountsList));
                }
            }
        }

        public override string GetFileName() => "ReactionFileExplorer";

        public override void LoadData(SaveFile sf)
        {
            // Ignored paths are stored as plain strings and wrapped in BindableString here. A
            // missing key gives an empty list, so the collection exists after loading.
            IgnoredPathList = new ThymeObservableCollection<BindableString>(SaveFile.Read(sf, "ignoredPaths", new List<string>()).Select(path => new BindableString(path)).ToList());
            // Like the other collections, this is assigned through its setter, so its change
            // handler is attached and ApplyPref runs for each property that loading changes.
            CustomPathList = new ThymeObservableCollection<CustomPathData>(SaveFile.Read(sf, "customPaths", new List<CustomPathData>()));
            HasGoogleDriveAccount = SaveFile.Read(sf, "hasGoogleDriveAccount", false);
            // A file without this key leaves the name as an empty string.
            GoogleDriveAccountName = SaveFile.Read(sf, "googleDriveAccountName", "");
            GoogleDriveAccountsList = new ObservableCollection<string>(SaveFile.Read(sf, "googleDriveAccounts", new List<string>()));
        }

        /// <summary>
        /// Plain copies are written, so no entry carries the collection's change handlers into the
        /// file.
        /// </summary>
        public override SaveFile SaveData()
        {
            SaveFile sf = new SaveFile();
            // A null entry is written as a null string rather than skipped.
            SaveFile.Write(sf, "ignoredPaths", IgnoredPathList.Select(path => path?.Value).ToList());
            // Null entries are dropped. Each remaining entry is rebuilt from only its Keyword and
            // CustomPath.
            SaveFile.Write(sf, "customPaths", CustomPathList.Where(path => path != null).Select(path => new CustomPathData(path.Keyword, path.CustomPath)).ToList());
            SaveFile.Write(sf, "hasGoogleDriveAccount", HasGoogleDriveAccount);
            SaveFile.Write(sf, "googleDriveAccountName", GoogleDriveAccountName);
            // The accounts are copied to a List before being written, just like the other
            // collections.
            SaveFile.Write(sf, "googleDriveAccounts", GoogleDriveAccountsList.ToList());
            return sf;
        }
    }
}
