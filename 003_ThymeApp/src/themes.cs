/*
 * Describes a theme as three serializable groups of colours and settings: the main window, list
 * items and focused list items. It saves and loads them through SaveFile under fixed keys. The
 * file name is the theme name, and the theme is saved globally in clear text, which is how
 * ThemeManager finds themes in the themes folder and rebuilds them.
 */
using System;

namespace ThymeApp
{
    [Serializable]
    public class Theme : ISavable
    {
        public UITheme UI { get; protected set; }
        public ListItemTheme ListItem { get; protected set; }
        public FocusListItemTheme FocusListItem { get; protected set; }

        public string Name { get; set; }

        public Theme(string name)
        {
            Name = name;

            UI = new UITheme();
            ListItem = new ListItemTheme();
            FocusListItem = new FocusListItemTheme();
        }

        public SaveFile SaveData()
        {
            SaveFile sf = new SaveFile();

            // These keys must match the ones LoadData reads.
            SaveFile.Write(sf, "UI", UI);
            SaveFile.Write(sf, "ListItem", ListItem);
            SaveFile.Write(sf, "FocusListItem", FocusListItem);

            return sf;
        }

        public void LoadData(SaveFile sf)
        {
            // A section missing from the file falls back to a new default-valued object, so a
            // partial file still loads.
            UI = SaveFile.Read(sf, "UI", new UITheme());
            ListItem = SaveFile.Read(sf, "ListItem", new ListItemTheme());
            FocusListItem = SaveFile.Read(sf, "FocusListItem", new FocusListItemTheme());
        }

        public string GetFileName()
        {
            // ThemeManager rebuilds Name from the file name, so renaming a theme changes which
            // file it saves to.
            return Name;
        }

        public bool IsGlobal()
        {
            return true;
        }

        public bool IsSavedInClearText()
        {
            return true;
        }
    }

    [Serializable]
    public class UITheme
    {
        public ThemeColor backColor { get; set; }
        public ThemeColor reactionsBoxBackColor { get; set; }
        public ThemeColor inputBoxBackColor { get; set; }
        public ThemeColor inputBoxForeColor { get; set; }
        public ThemeColor inputBoxHighlightColor { get; set; }
        public ThemeColor inputBoxSelectionColor { get; set; }
        public ThemeColor scrollbarBackColor { get; set; }
        public ThemeColor scrollbarForeColor { get; set; }
        public float BlurStrength { get; set; }
    
        public UITheme()
        {
            // These are the defaults for a new theme and for a saved file that has no UI section;
            // BlurStrength starts at 0.
            backColor = new ThemeColor(220, 25, 25, 25);
            reactionsBoxBackColor = new ThemeColor(0, 20,20,20);
            inputBoxBackColor = new ThemeColor(0, 20, 20,20);
            inputBoxForeColor = new ThemeColor(255, 204, 248, 247);
            inputBoxHighlightColor = new ThemeColor(255, 31, 116, 44);
            inputBoxSelectionColor = new ThemeColor(180, 120, 120, 120);
            scrollbarBackColor = new ThemeColor(255, 169, 169, 169);
            scrollbarForeColor = new ThemeColor(255, 211, 211, 211);
            BlurStrength = 0;
        }
    }
}
