/*
 * Turns an object's public properties into text for logging, with one tab-indented "Name: value"
 * line for each property.
 */
using System.Linq;

namespace CALVATOR.Helpers
{
    public class ConvertInto
    {
        public static string TabulatedString<T>(T value)
        {
            if (value == null)
                return "null";

            // Properties come from the compile-time T, not from the runtime type, so members
            // declared only on a subclass are left out.
            var props = typeof(T).GetProperties().Select(p => $"\t\t\t{p.Name}: {p.GetValue(value)}");
            return string.Join("\n", props);
        }
    }
}
