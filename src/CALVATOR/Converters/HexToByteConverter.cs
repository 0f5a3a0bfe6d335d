/*
 * Shows bytes and ints as uppercase hex in WPF bindings and parses edited hex text back into an
 * int.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CALVATOR.Converters
{
    public class HexToByteConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is byte b)
                return $"{b:X2}";
            // Ints are padded to at least four digits, so 42 shows as 002A.
            if (value is int i)
                return $"{i:X4}";
            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Every lowercase 0x is removed before parsing; text that still fails to parse returns
            // UnsetValue.
            if (int.TryParse(value?.ToString()?.Replace("0x", "").Trim(),
                System.Globalization.NumberStyles.HexNumber, null, out int result))
                return result;
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
