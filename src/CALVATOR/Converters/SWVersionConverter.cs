using System.Globalization;

namespace CALVATOR.Converters
{
    /// <summary>
    /// Turns a J1939 software identification (first byte the number of fields, each field ending in '*') into readable text.
    /// </summary>
    public class SWVersionConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or non-string input gives an empty string; the count character is dropped and
            // empty fields skipped, e.g. count + "1.0*2.3*" gives "1.0 2.3".
            string text = value as string ?? string.Empty;
            if (text.Length > 0)
                text = text.Substring(1);
            return string.Join(" ", text.Split('*', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
