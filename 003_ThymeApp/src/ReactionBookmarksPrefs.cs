using System;

namespace ThymeApp
{
    /// <summary>
    /// The bookmarks reaction has no settings yet; its panel binds to this object, so it exists
    /// and saves an empty file.
    /// </summary>
    [Serializable]
    public class ReactionBookmarksPrefs : RPrefsBase
    {
        public override string GetFileName() => "ReactionBookmarks";

        public override void LoadData(SaveFile sf)
        {
        }

        public override SaveFile SaveData()
        {
            return new SaveFile();
        }
    }
}
