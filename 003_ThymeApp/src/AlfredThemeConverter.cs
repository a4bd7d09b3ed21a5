/*
 * Builds a Theme from a theme JSON file whose root holds an "alfredtheme" object. The public
 * overload opens the file, parses it into a JToken and hands it to the private overload. That
 * overload fills one Theme section by section through ref parameters: result colours, search box,
 * window, scrollbar, then the name. Any failure becomes an exception that the public overload logs
 * before returning null. Such failures include a missing file, bad JSON, an absent key (its null
 * token is then indexed or converted) or an unparsable number.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ThymeApp
{
    public static class AlfredThemeConverter
    {
        /// <summary>
        /// Brightness step, as a fraction, passed to ThemeColor.ChangeColorBrightness;
        /// IsTooHighToAdjust also adds it to its 225 threshold.
        /// </summary>
        const float AdjustmentDistance = 0.1f;

        // starting method
        public static Theme ConvertFromAlfredTheme(string ThemePath)
        {
            try
            {
                using (StreamReader jsonAlfFile = File.OpenText(ThemePath))
                {
                    using (JsonTextReader jsonTextReader = new JsonTextReader(jsonAlfFile))
                    {
                        var jsToken = JToken.ReadFrom(jsonTextReader);
                        return ConvertFromAlfredTheme(jsToken);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error reading Alfred theme");
                return null;
            }
        }

        // actual method
        static Theme ConvertFromAlfredTheme(JToken MainToken)
        {
            Theme t = new Theme("Imported Theme");

            var alfToken = MainToken["alfredtheme"];
            ReadResultSubToken(ref t, alfToken["result"]);
            ReadSearchSubToken(ref t, alfToken["search"]);
            ReadWindowSubToken(ref t, alfToken["window"]);
            ReadScrollbarSubToken(ref t, alfToken["scrollbar"]);

            // Overwrites the placeholder name given to the constructor; a missing "name" key makes
            // this throw, which the public overload turns into null.
            t.Name = (alfToken["name"]).ToString();

            return t;
        }

        #region Subtoken definitions
        static void ReadResultSubToken(ref Theme newTheme, JToken resultToken)
        {
            // Left as default(ThemeColor), all four channels 0, the value IsTransparentBlack
            // reports true for.
            newTheme.ListItem.idleColor =   new ThemeColor();
            // The imported colours are RGBA hex strings, hence the true flag on every parsed
            // colour.
            newTheme.ListItem.focusColor =   new ThemeColor((resultToken["backgroundSelected"]).ToString(), true);
            newTheme.ListItem.subtextColorIdle = new ThemeColor((resultToken["subtext"]["color"]).ToString(), true);
            newTheme.ListItem.titleColorIdle =      new ThemeColor((resultToken["text"]["color"]).ToString(), true);
            newTheme.ListItem.subtextColorSelected =        new ThemeColor((resultToken["subtext"]["colorSelected"]).ToString(), true);
            newTheme.ListItem.titleColorSelected =              new ThemeColor((resultToken["text"]["colorSelected"]).ToString(), true);
            
            // The focus-list colours derive from the selected background: normally idle is 10%
            // darker and focus 10% lighter. Example: focusColor (200,100,50) gives idle
            // (180,90,45) and focus (205,115,70), the halves truncated by FloatToByte.
            float newFocusListItemIdleColorDistance = -AdjustmentDistance;
            float newFocusListItemFocusColorDistance = AdjustmentDistance;

            // When any channel exceeds 225.1 there is little room to lighten, so both colours are
            // darkened instead, idle by 20% and focus by 10%. Example: a channel of 240 becomes
            // 192 for idle and 216 for focus.
            if (IsTooHighToAdjust(newTheme.ListItem.focusColor))
            {
                newFocusListItemIdleColorDistance = -AdjustmentDistance * 2.0f;
                newFocusListItemFocusColorDistance = -AdjustmentDistance;
            }

            var doubleLighter = ThemeColor.ChangeColorBrightness(newTheme.ListItem.focusColor, newFocusListItemIdleColorDistance);
            newTheme.FocusListItem.idleColor = doubleLighter;
            
            var focusIdleColor = ThemeColor.ChangeColorBrightness(newTheme.ListItem.focusColor, newFocusListItemFocusColorDistance);
            newTheme.FocusListItem.focusColor = focusIdleColor;

            // Built with the copy constructor, which leaves the new value's brush cache empty.
            newTheme.FocusListItem.textColor = new ThemeColor(newTheme.ListItem.titleColorSelected);
        }

        static void ReadSearchSubToken(ref Theme newTheme, JToken searchToken)
        {
            newTheme.UI.inputBoxBackColor = new ThemeColor((searchToken["background"]).ToString(), true);
            newTheme.UI.inputBoxForeColor =  new ThemeColor((searchToken["text"]["color"]).ToString(), true);
            newTheme.UI.inputBoxHighlightColor =  new ThemeColor((searchToken["backgroundSelected"]).ToString(), true);
            // Highlight and selection colours both come from backgroundSelected.
            newTheme.UI.inputBoxSelectionColor =  new ThemeColor((searchToken["backgroundSelected"]).ToString(), true);
        }

        static void ReadWindowSubToken(ref Theme newTheme, JToken windowToken)
        {
            // background colors
            newTheme.UI.backColor = new ThemeColor((windowToken["color"]).ToString(), true);
            newTheme.UI.reactionsBoxBackColor = new ThemeColor();

            // The blur number is divided by 100, so 40 gives 0.4; float.Parse follows the current
            // culture's decimal separator.
            newTheme.UI.BlurStrength = float.Parse((windowToken["blur"]).ToString()) / 100.0f;
        }

        static void ReadScrollbarSubToken(ref Theme newTheme, JToken scrollbarToken)
        {
            newTheme.UI.scrollbarForeColor = new ThemeColor((scrollbarToken["color"]).ToString(), true);
            // A fixed colour, not read from the file; only the foreground comes from the scrollbar
            // token.
            newTheme.UI.scrollbarBackColor = new ThemeColor(255, 56, 234, 66);
        }
        #endregion

        /// <summary>
        /// True when any of r, g or b is above 225.1, which for byte channels means 226 or more.
        /// </summary>
        public static bool IsTooHighToAdjust(ThemeColor color)
        {
            return color.r > 225.0f + AdjustmentDistance || color.g > 225.0f + AdjustmentDistance || color.b > 225.0f + AdjustmentDistance;
        }
    }
}
