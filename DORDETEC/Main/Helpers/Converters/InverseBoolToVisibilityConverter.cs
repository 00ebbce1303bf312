/*
 * Converts a boolean to the reverse visibility for WPF bindings: true hides the element, and false
 * shows it.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace DORDETEC.Main.Helpers.Converters
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The Collapsed case removes the element from layout rather than only hiding it, and
            // System.Convert.ToBoolean treats null as false, so a null value gives Visible.
            return (System.Convert.ToBoolean(value) ? Visibility.Collapsed : Visibility.Visible);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible maps back to false, and both Collapsed and Hidden map to true.
            return (Visibility)value != Visibility.Visible;
        }

    }
}
