/*
 * One-way WPF converter that maps true to VerticalAlignment.Top and maps false, null or any
 * non-bool value to Center.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WPFUtils
{
    [System.Windows.Data.ValueConversion(typeof(bool), typeof(VerticalAlignment))]
    public class BoolToVerticalAlignmentConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isOpen = value is bool flag ? flag : false;
            return isOpen ? VerticalAlignment.Top : VerticalAlignment.Center;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the source-to-target direction is supported, so a binding that converts back
            // throws.
            throw new NotImplementedException("Invalid call - one way only");
        }
    }
}
