namespace ThymeApp
{
    using System;

    [Serializable]
    public class ActivationTheme
    {
        /// <summary>
        /// Border color for activation result panels.
        /// </summary>
        public ThemeColor surfaceBorderColor { get; set; }

        /// <summary>
        /// Subtle inner highlight color for activation surfaces.
        /// </summary>
        public ThemeColor surfaceHighlightColor { get; set; }

        /// <summary>
        /// Outer glow color for active list items.
        /// </summary>
        public ThemeColor glowColor { get; set; }

        /// <summary>
        /// Drop shadow color behind activation surfaces.
        /// </summary>
        public ThemeColor shadowColor { get; set; }

        /// <summary>
        /// Left-edge color used for first-load row entrance chrome.
        /// </summary>
        public ThemeColor rowEntranceAccentColor { get; set; }

        public ActivationTheme()
            : this(new UITheme())
        {
        }

        public ActivationTheme(UITheme uiTheme)
        {
            // A null theme falls back to a default UITheme, so the derived colours are always set.
            SetDerivedDefaults(uiTheme ?? new UITheme());
        }

        public void EnsureThemeDefaults(UITheme uiTheme)
        {
            // The fallback colours come from a fresh instance built from the same UI theme, so
            // they match what a new ActivationTheme would hold.
            var defaults = new ActivationTheme(uiTheme ?? new UITheme());
            // A transparent-black value counts as unset, for example when a saved theme lacks the
            // field. Only those colours are replaced; any explicitly set colour is kept.
            if (surfaceBorderColor.IsTransparentBlack()) surfaceBorderColor = defaults.surfaceBorderColor;
            if (surfaceHighlightColor.IsTransparentBlack()) surfaceHighlightColor = defaults.surfaceHighlightColor;
            if (glowColor.IsTransparentBlack()) glowColor = defaults.glowColor;
            if (shadowColor.IsTransparentBlack()) shadowColor = defaults.shadowColor;
            if (rowEntranceAccentColor.IsTransparentBlack()) rowEntranceAccentColor = defaults.rowEntranceAccentColor;
        }

        private void SetDerivedDefaults(UITheme uiTheme)
        {
            var text = uiTheme.inputBoxForeColor;
            var highlight = uiTheme.inputBoxHighlightColor;

            // Every colour except the shadow derives from the UI theme's input-box text or
            // highlight colour, with only the alpha changed. Example: border alpha 70 out of 255
            // is about 27% opacity.
            surfaceBorderColor = text.WithAlpha(70);
            surfaceHighlightColor = text.WithAlpha(36);
            glowColor = highlight.WithAlpha(130);
            // The shadow is fixed black at alpha 140 and does not follow the UI theme.
            shadowColor = new ThemeColor(140, 0, 0, 0);
            rowEntranceAccentColor = highlight.WithAlpha(110);
        }
    }
}
