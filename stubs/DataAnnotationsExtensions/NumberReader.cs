// Stands in for the DataAnnotationsExtensions package (not served by the package feed).
using System.Globalization;

namespace DataAnnotationsExtensions;

/// <summary>
/// Reads a numeric property value (any number type, or text holding a number) as a double.
/// </summary>
internal static class NumberReader
{
    public static bool TryRead(object value, out double number)
    {
        switch (value)
        {
            case string text:
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                    || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number);
            case IConvertible convertible when value is not bool and not char and not DateTime:
                try
                {
                    number = convertible.ToDouble(CultureInfo.InvariantCulture);
                    return true;
                }
                catch (FormatException) { }
                catch (InvalidCastException) { }
                break;
        }
        number = 0;
        return false;
    }
}
