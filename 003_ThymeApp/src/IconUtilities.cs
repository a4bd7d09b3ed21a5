/*
 * Converts a System.Drawing Icon into a WPF ImageSource through a GDI bitmap handle, which is
 * released once the WPF bitmap exists.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ThymeApp
{
    internal static class IconUtilities
    {
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);
        public static ImageSource ToImageSource(this Icon icon)
        {
            Bitmap bitmap = icon.ToBitmap();
            // GetHbitmap creates a new GDI object that the caller owns, so each call leaks a
            // handle unless DeleteObject runs.
            IntPtr hBitmap = bitmap.GetHbitmap();

            ImageSource wpfBitmap = Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,
                IntPtr.Zero,
                Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            if (!DeleteObject(hBitmap))
            {
                // Win32Exception picks up the error code that SetLastError = true preserves.
                throw new Win32Exception();
            }

            return wpfBitmap;
        }
    }
}
