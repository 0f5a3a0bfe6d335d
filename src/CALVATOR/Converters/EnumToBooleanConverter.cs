/*
 * Lets a group of radio-style controls share one enum property, with each control's
 * ConverterParameter holding the enum value it stands for.
 */
namespace CALVATOR.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // When a control is unchecked it returns Binding.DoNothing, so only the control being
            // checked writes its parameter back to the source.
            return (bool)value ? parameter : System.Windows.Data.Binding.DoNothing;
        }
    }
}
