/*
 * Shows an element only while the bound enum equals the ConverterParameter, so one enum property
 * can switch between panels.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CALVATOR.Converters
{
    public class EnumToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value other than the parameter gives Collapsed, which frees the element's layout
            // space instead of only hiding it.
            return value.Equals(parameter) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
