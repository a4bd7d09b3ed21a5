using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace ThymeApp.UI.Styles.Glass
{
    /// <summary>
    /// Helper class for enabling and managing glassmorphism effects on WPF windows.
    /// Provides simple one-line methods to add Mica or Acrylic blur effects.
    /// </summary>
    public static class GlassmorphismHelper
    {
        // Default tint color for glassmorphism (semi-transparent dark gray)
        public static readonly uint DefaultTintColor = 0xD924252D;
        
        // Alternative tint colors
        public static readonly uint DarkTintColor = 0xF224252D;
        /// <summary>
        /// These tints share one RGB value and differ only in the top byte, which is alpha in the
        /// ARGB layout used here (0xB3 = 179 of 255).
        /// </summary>
        public static readonly uint LightTintColor = 0xB324252D;
        public static readonly uint TransparentTintColor = 0x8024252D;
        public static readonly uint OpaqueTintColor = 0xFF24252D;

        /// <summary>
        /// Units are logical pixels; UpdateWindowRegion scales this by the DPI factor before use.
        /// </summary>
        public const int DefaultCornerRadius = 7;

        /// <summary>
        /// Remembers the last radius for each window so resize handlers can rebuild the region;
        /// entries are removed when the window closes.
        /// </summary>
        private static readonly Dictionary<Window, int> _roundedWindows = new Dictionary<Window, int>();

        /// <summary>
        /// Prepares a WPF Window for glassmorphism without applying a blur effect.
        /// </summary>
        /// <param name="window">The WPF window to apply glassmorphism to.</param>
        /// <param name="tintColor">Optional custom tint color (ARGB format).</param>
        /// <param name="cornerRadius">Corner radius in pixels (currently not applied).</param>
        /// <returns>True if the window was prepared, false otherwise.</returns>
        public static bool EnableGlassmorphism(Window window, uint? tintColor = null, int cornerRadius = DefaultCornerRadius)
        {
            // cornerRadius is accepted but not passed on, and tintColor has no effect with
            // BlurMode.None.
            return EnableGlassmorphism(window, BlurMode.None, tintColor);
        }

        /// <summary>
        /// Enables glassmorphism with a specific blur mode.
        /// </summary>
        /// <param name="window">The WPF window to apply glassmorphism to.</param>
        /// <param name="blurMode">The type of blur effect to apply.</param>
        /// <param name="tintColor">Optional custom tint color (ARGB format). Only applies to Acrylic.</param>
        /// <returns>True if blur was successfully enabled, false otherwise.</returns>
        public static bool EnableGlassmorphism(Window window, BlurMode blurMode, uint? tintColor = null)
        {
            if (window == null)
                return false;

            // The handle is zero until the native window exists, so the work is retried from
            // Loaded and this call reports false.
            IntPtr hwnd = GetWindowHandle(window);
            if (hwnd == IntPtr.Zero)
            {
                // A handler is added on every call made before the handle exists, so repeated
                // early calls each run again once Loaded fires.
                window.Loaded += (s, e) => EnableGlassmorphism(window, blurMode, tintColor);
                return false;
            }

            // On Windows 11, force no rounding and use our custom region
            if (NativeApiHelper.IsWindows11)
            {
                // Turning off system rounding on Windows 11 keeps it from stacking with the custom
                // region set by ApplyRoundedCorners.
                NativeApiHelper.SetWindowCornerPreference(hwnd, NativeApiHelper.DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_DONOTROUND);
            }

            // Unknown modes fall through to true, the same as None.
            return blurMode switch
            {
                BlurMode.Acrylic => NativeApiHelper.EnableAcrylicBlur(hwnd, tintColor ?? DefaultTintColor),
                BlurMode.BlurBehind => NativeApiHelper.EnableBlurBehind(hwnd),
                BlurMode.None => true,
                _ => true
            };
        }

        /// <summary>
        /// Enables Mica blur effect (Windows 11 only). Recommended for most apps.
        /// </summary>
        /// <param name="window">The WPF window to apply glassmorphism to.</param>
        /// <returns>True if blur was successfully enabled, false otherwise.</returns>
        public static bool EnableMica(Window window)
        {
            if (window == null)
                return false;

            IntPtr hwnd = GetWindowHandle(window);
            if (hwnd == IntPtr.Zero)
            {
                // Same deferred retry as above, tied to the window's Loaded event.
                window.Loaded += (s, e) => EnableMica(window);
                return false;
            }

            return NativeApiHelper.EnableMicaBlur(hwnd);
        }

        /// <summary>
        /// Enables Blur Behind effect (basic glassmorphism effect).
        /// </summary>
        /// <param name="window">The WPF window to apply glassmorphism to.</param>
        /// <returns>True if blur was successfully enabled, false otherwise.</returns>
        public static bool EnableBlurBehind(Window window)
        {
            if (window == null)
                return false;

            IntPtr hwnd = GetWindowHandle(window);
            if (hwnd == IntPtr.Zero)
            {
                // Same deferred retry as above.
                window.Loaded += (s, e) => EnableBlurBehind(window);
                return false;
            }

            return NativeApiHelper.EnableBlurBehind(hwnd);
        }

        /// <summary>
        /// Disables glassmorphism on a WPF Window.
        /// </summary>
        /// <param name="window">The WPF window to remove glassmorphism from.</param>
        public static void DisableGlassmorphism(Window window)
        {
            if (window == null)
                return;

            IntPtr hwnd = GetWindowHandle(window);
            // A window with no handle yet has nothing to undo, so no retry is scheduled.
            if (hwnd != IntPtr.Zero)
            {
                NativeApiHelper.DisableBlur(hwnd);
            }
        }

        /// <summary>
        /// Sets rounded corner behavior for a window (Windows 11 only).
        /// </summary>
        /// <param name="window">The WPF window.</param>
        /// <param name="roundSmall">True to use small rounded corners, false for regular rounded corners.</param>
        public static void SetRoundedCorners(Window window, bool roundSmall = false)
        {
            if (window == null)
                return;

            IntPtr hwnd = GetWindowHandle(window);
            // Unlike the blur methods, a missing handle here is ignored without any retry.
            if (hwnd != IntPtr.Zero)
            {
                var preference = roundSmall 
                    ? NativeApiHelper.DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUNDSMALL
                    : NativeApiHelper.DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUND;
                    
                NativeApiHelper.SetWindowCornerPreference(hwnd, preference);
            }
        }

        /// <summary>
        /// Applies rounded corners to a window using a custom window region (works on Windows 10/11).
        /// This is the recommended way to create a custom-looking rounded window.
        /// </summary>
        /// <param name="window">The WPF window.</param>
        /// <param name="cornerRadius">The radius of the corners in pixels.</param>
        public static void ApplyRoundedCorners(Window window, int cornerRadius = DefaultCornerRadius)
        {
            // A radius of zero or less does nothing and does not remove a region that is already
            // set.
            if (window == null || cornerRadius <= 0)
                return;

            IntPtr hwnd = GetWindowHandle(window);
            if (hwnd == IntPtr.Zero)
                return;

            UpdateWindowRegion(hwnd, window, cornerRadius);

            // Handlers are attached only on first registration so a later call updates the radius
            // without subscribing twice.
            if (!_roundedWindows.ContainsKey(window))
            {
                _roundedWindows[window] = cornerRadius;
                window.SizeChanged += OnWindowSizeChanged;
                window.Closed += OnWindowClosed;
            }
            else
            {
                _roundedWindows[window] = cornerRadius;
            }
        }

        private static void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Windows that were never registered, or were already removed on close, are ignored.
            if (sender is Window window && _roundedWindows.TryGetValue(window, out int radius))
            {
                IntPtr hwnd = GetWindowHandle(window);
                if (hwnd != IntPtr.Zero)
                {
                    UpdateWindowRegion(hwnd, window, radius);
                }
            }
        }

        private static void OnWindowClosed(object? sender, EventArgs e)
        {
            if (sender is Window window)
            {
                // Unsubscribing and removing the entry releases the static dictionary's hold on
                // the window so it can be collected.
                _roundedWindows.Remove(window);
                window.SizeChanged -= OnWindowSizeChanged;
                window.Closed -= OnWindowClosed;
            }
        }

        private static void UpdateWindowRegion(IntPtr hwnd, Window window, int cornerRadius)
        {
            if (hwnd == IntPtr.Zero || window == null)
                return;

            try
            {
                // Scale the radius by devices pixel scaling
                var source = PresentationSource.FromVisual(window);
                // M11 is the horizontal device scale; at 150% DPI it is 1.5, so a 7 px radius
                // becomes (int)10.5 = 10 device pixels. Without a PresentationSource the scale
                // falls back to 1.0.
                double dpiScaling = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                
                // width and height are only used to skip windows that have no size yet; they are
                // not passed to the region call.
                int width = (int)(window.ActualWidth * dpiScaling);
                int height = (int)(window.ActualHeight * dpiScaling);
                int scaledRadius = (int)(cornerRadius * dpiScaling);

                if (width > 0 && height > 0)
                {
                    NativeApiHelper.SetRoundedWindowRegion(hwnd, scaledRadius);
                }
            }
            catch (Exception)
            {
                // Fail silently if region update fails
            }
        }

        /// <summary>
        /// Removes rounded corners from a window.
        /// </summary>
        /// <param name="window">The WPF window.</param>
        public static void RemoveRoundedCorners(Window window)
        {
            if (window == null)
                return;

            IntPtr hwnd = GetWindowHandle(window);
            if (hwnd != IntPtr.Zero)
            {
                NativeApiHelper.ClearWindowRegion(hwnd);
            }
        }

        /// <summary>
        /// Gets the Win32 window handle for a WPF window.
        /// </summary>
        /// <param name="window">The WPF window.</param>
        /// <returns>The window handle (HWND) or IntPtr.Zero if not available.</returns>
        private static IntPtr GetWindowHandle(Window window)
        {
            var helper = new WindowInteropHelper(window);
            return helper.Handle;
        }

        /// <summary>
        /// Creates a tint color from individual ARGB components.
        /// </summary>
        /// <param name="alpha">Alpha channel (0-255).</param>
        /// <param name="red">Red channel (0-255).</param>
        /// <param name="green">Green channel (0-255).</param>
        /// <param name="blue">Blue channel (0-255).</param>
        /// <returns>ARGB color as uint.</returns>
        public static uint CreateTintColor(byte alpha, byte red, byte green, byte blue)
        {
            // Packs the bytes as AARRGGBB; (0xD9, 0x24, 0x25, 0x2D) gives 0xD924252D, matching
            // DefaultTintColor.
            return (uint)((alpha << 24) | (red << 16) | (green << 8) | blue);
        }

        /// <summary>
        /// Creates a tint color from a WPF Color.
        /// </summary>
        /// <param name="color">WPF Color to convert.</param>
        /// <returns>ARGB color as uint.</returns>
        public static uint CreateTintColor(System.Windows.Media.Color color)
        {
            return CreateTintColor(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Gets current system capabilities as string (for debugging).
        /// </summary>
        /// <returns>System capability information.</returns>
        public static string GetCapabilityInfo()
        {
            int buildNumber = NativeApiHelper.WindowsBuildNumber;
            bool isWin11 = NativeApiHelper.IsWindows11;
            bool hasNativeAPI = NativeApiHelper.SupportsSystemBackdropType;

            // The method named last is chosen only by whether the backdrop API is supported.
            return $"Windows Build: {buildNumber}\n" +
                   $"Windows 11: {isWin11}\n" +
                   $"Native Backdrop API: {hasNativeAPI}\n" +
                   $"Recommended Method: {(hasNativeAPI ? "DWMWA_SYSTEMBACKDROP_TYPE" : "SetWindowCompositionAttribute")}";
        }

        /// <summary>
        /// Blur mode selection enum.
        /// </summary>
        public enum BlurMode
        {
            /// <summary>
            /// Acrylic blur effect (Windows 10+, requires transparent/maximized window on Windows 10).
            /// </summary>
            Acrylic,

            /// <summary>
            /// Basic blur behind effect.
            /// </summary>
            BlurBehind,

            /// <summary>
            /// No blur effect applied.
            /// </summary>
            None
        }
    }
}
