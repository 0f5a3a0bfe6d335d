/*
 * Converts a bound device type value into the label shown in the UI. Only the three-switch and
 * six-switch values get their own text. Any other value, including null or a non-EcuTypes object,
 * becomes "None VM Node".
 */
using System.Globalization;
using System.Windows.Data;
using CALVATOR.Devices;

namespace CALVATOR.Converters
{
    public class ECUTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is EcuTypes type
                ? type switch
                {
                    EcuTypes.ThreeSwitchVM => "3 Switch VM",
                    EcuTypes.SixSwitchVM => "6 Switch VM",
                    _ => "None VM Node",
                }
                : "None VM Node";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding is display-only, because a label cannot be mapped back to an EcuTypes
            // value.
            throw new NotSupportedException();
        }
    }
}
