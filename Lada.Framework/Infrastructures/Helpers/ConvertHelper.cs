using System.Globalization;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Whole numbers from claim values, enum members and nullable ids.
/// </summary>
public static class ConvertHelper
{
    /// <summary>The text as a whole number; 0 when it is empty or not a number.</summary>
    public static int ToInt(this string value)
    {
        return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    /// <summary>The number behind an enum member.</summary>
    public static int ToInt(this Enum value)
    {
        return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>The value, or 0 when there is none.</summary>
    public static int ToInt(this int? value)
    {
        return value ?? 0;
    }
}
