/*
 * Keeps the themes found in the global themes folder and the active theme, chosen at startup from
 * the saved preference. The constructor makes sure the folder exists and that the stock "Thyme"
 * theme is on disk, then loads every theme file there. It then selects the theme named in
 * Thyme.Prefs.CurrentThemeName, or falls back to a fresh default.
 */
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System;
using System.Windows.Media;

namespace ThymeApp
{
    public class ThemeManager
    {
        public ReadOnlyCollection<Theme> Themes { get; protected set; }
        private Theme _activeTheme;
        public Theme Current
        {
            get { return _activeTheme; }
            // Setting Current records the name in Prefs and raises ThemeChanged. The value must
            // not be null, and Prefs must already exist when the constructor runs, because the
            // constructor sets Current.
            set
            {
                _activeTheme = value;
                Thyme.Prefs.CurrentThemeName = value.Name;
                ThemeChanged?.Invoke(value);
            }
        }
        public Action<Theme> ThemeChanged;

        public Brush Transparent { get; set; } = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

        public ThemeManager()
        {
            Directory.CreateDirectory(Thyme.Resources.GlobalThemesPath);
            LoadThemes();
        }

        public void UpdateThemeLocation()
        {
            if (!Directory.Exists(Thyme.Resources.GlobalThemesPath))
            {
                Directory.CreateDirectory(Thyme.Resources.GlobalThemesPath);
            }
            // Re-saves each loaded theme, after creating the themes folder if it is missing.
            foreach (Theme theme in Themes)
            {
                Thyme.Saves.SaveTheme(theme);
            }
        }
        public void LoadThemes()
        {
            Theme defaultTheme = new Theme("Thyme");

            // If the stock theme cannot be loaded, it is written with default values so the
            // directory scan below can find it.
            if (!Thyme.Saves.LoadTheme(defaultTheme))
            {
                Thyme.Saves.SaveTheme(defaultTheme); //Thyme stock theme is not saved, so load and save loads it and saves to disk
            }

            var tempList = new List<Theme>();

            foreach (string themePath in Directory.GetFiles(Thyme.Resources.GlobalThemesPath))
            {
                // The theme's name is the file name without its extension; files that fail to load
                // are left out of Themes.
                Theme theme = new Theme(Path.GetFileNameWithoutExtension(themePath));
                if (Thyme.Saves.LoadTheme(theme))
                {
                    tempList.Add(theme);
                }
            }

            Themes = tempList.AsReadOnly();
            GetThemeFromPrefs();
        }

        private void GetThemeFromPrefs()
        {
            foreach (Theme theme in Themes)
            {
                if (theme.Name == Thyme.Prefs.CurrentThemeName)
                {
                    Current = theme;
                    return;
                }
            }
            LoadDefaultTheme();
        }

        private void LoadDefaultTheme()
        {
            // The fallback theme has default values and is not added to Themes.
            Current = new Theme("Thyme");
        }
    }
}
