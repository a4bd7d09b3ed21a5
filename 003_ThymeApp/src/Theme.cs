/*
 * Defines the colour settings for list items and focused list items, with default values set in
 * their constructors, and ThemeColor, a serializable RGBA value of bytes. ThemeColor can be built
 * from channels, from a hex string or from another colour. Its brightness and arithmetic helpers
 * clamp each channel to 0–255 and keep alpha. It hands out a WPF SolidColorBrush built on first
 * request.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ThymeApp
{
    #region Theme stuff  
    [Serializable()]
    public class ListItemTheme
    {
        public ThemeColor idleColor { get; set; }
        public ThemeColor focusColor { get; set; }

        public ThemeColor titleColorIdle { get; set; }
        public ThemeColor subtextColorIdle { get; set; }
        public ThemeColor titleColorSelected { get; set; }
        public ThemeColor subtextColorSelected { get; set; }

        public ListItemTheme()
        {
            // Alpha 0, so idle items get a fully transparent background unless a theme sets one.
            idleColor = new ThemeColor(0, 20, 20, 20);
            focusColor = new ThemeColor(255, 31, 116, 44);

            titleColorIdle      = new ThemeColor(255, 170, 170, 170);
            subtextColorIdle    = new ThemeColor(255, 170, 170, 170);
            titleColorSelected  = new ThemeColor(255, 255, 255, 255);
            subtextColorSelected = new ThemeColor(255, 200, 200, 200);
        }
    }

    [Serializable()]
    public class FocusListItemTheme
    {
        public ThemeColor idleColor { get; set; }
        public ThemeColor focusColor { get; set; }

        public ThemeColor textColor { get; set; }

        public FocusListItemTheme()
        {
            idleColor = new ThemeColor(255, 31, 116, 44);
            focusColor = new ThemeColor(255, 24, 91, 34);

            textColor = new ThemeColor(255, 255, 255, 255);
        }
    }

    [Serializable()]
    public struct ThemeColor
    {
        public byte r, g, b, a;


        /// <summary>
        /// Kept out of serialization; a deserialized colour starts with null and rebuilds its brush
        /// on the first Brush() call.
        /// </summary>
        [NonSerialized]
        SolidColorBrush brush;

        public ThemeColor(byte a, byte r, byte g, byte b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;

            brush = null;
        }

        public ThemeColor(string Hex, bool isRGBA)
        {
            // ColorConverter reads eight-digit hex as #AARRGGBB, so for RGBA input the four parsed
            // fields are rotated back: #11223344 yields r=11, g=22, b=33, a=44. A six-digit string
            // parses with A = FF, which this branch would place in r. Unparsable strings make
            // ConvertFromString throw.
            Color color = (Color)ColorConverter.ConvertFromString(Hex);

            if (isRGBA)
            {
                r = color.A;
                g = color.R;
                b = color.G;
                a = color.B;
            }
            else
            {
                this.a = color.A;
                this.r = color.R;
                this.g = color.G;
                this.b = color.B;
            }

            brush = null;
        }

        public ThemeColor(ThemeColor color)
        {
            a = color.a;
            r = color.r;
            g = color.g;
            b = color.b;
            brush = null;
        }

        // https://stackoverflow.com/questions/3860584/change-brightness-of-a-color/24554152
        public static ThemeColor ChangeColorBrightness(ThemeColor color, float correctionFactor)
        {
            // Negative factors scale each channel toward 0; positive ones move it that fraction of
            // the way toward 255; alpha is kept. Example with a channel of 200: -0.1 gives 180,
            // and 0.1 gives 205.5, truncated to 205 by FloatToByte.
            float red = color.r;
            float green = color.g;
            float blue = color.b;

            if (correctionFactor < 0.0f)
            {
                correctionFactor = 1.0f + correctionFactor;
                red *= correctionFactor;
                green *= correctionFactor;
                blue *= correctionFactor;
            }
            else
            {
                red = (255.0f - red) * correctionFactor + red;
                green = (255.0f - green) * correctionFactor + green;
                blue = (255.0f - blue) * correctionFactor + blue;
            }

            return new ThemeColor(color.a, Utils.FloatToByte(red), Utils.FloatToByte(green), Utils.FloatToByte(blue));
        }

        public static ThemeColor operator +(ThemeColor color, int addValue)
        {
            // Adds to r, g and b with clamping: r=250 plus 10 gives 255, and a negative value
            // floors at 0. Alpha is unchanged.
            ThemeColor newColor = new ThemeColor(color);
            newColor.r = Utils.FloatToByte(color.r + addValue);
            newColor.g = Utils.FloatToByte(color.g + addValue);
            newColor.b = Utils.FloatToByte(color.b + addValue);
            return newColor;
        }

        public static ThemeColor operator -(ThemeColor color, int subtractValue)
        {
            return color + -subtractValue;
        }

        public static ThemeColor operator *(ThemeColor color, float multValue)
        {
            ThemeColor newColor = new ThemeColor(color);
            newColor.r = Utils.FloatToByte(color.r * multValue);
            newColor.g = Utils.FloatToByte(color.g * multValue);
            newColor.b = Utils.FloatToByte(color.b * multValue);
            return newColor;
        }

        public static ThemeColor operator /(ThemeColor color, float divideValue)
        {
            // Multiplies by the reciprocal. A divisor of 0 gives infinity: nonzero channels become
            // 255, and zero channels become 0, because 0 × ∞ is NaN and Clamp treats NaN as below
            // the minimum.
            return color * (1.0f / divideValue);
        }

        /// <summary>
        /// Copy with the same r, g and b and the given alpha.
        /// </summary>
        public ThemeColor WithAlpha(byte alpha)
        {
            return new ThemeColor(alpha, r, g, b);
        }

        /// <summary>
        /// True when all four channels are 0, the value of a colour that was never set.
        /// </summary>
        public bool IsTransparentBlack()
        {
            return a == 0 && r == 0 && g == 0 && b == 0;
        }

        public SolidColorBrush Brush()
        {
            // Built on first call and kept in this value. ThemeColor is a struct, so each copy has
            // its own cache, and changing r, g, b or a after that first call leaves the brush as
            // it was.
            if(brush == null)
            {
                brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            }

            return brush;
        }
    }
    #endregion
}
