using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>Display text of enum values, for lists and labels.</summary>
public static class EnumHelper
{
    /// <summary>
    /// The value's [Description], else its [Display(Name)], else its name. A null value gives "";
    /// a number with no member (e.g. a combination) gives the number's text.
    /// </summary>
    public static string GetDescription(this Enum value)
    {
        if (value == null)
            return string.Empty;

        var name = Enum.GetName(value.GetType(), value);
        if (name == null)
            return value.ToString();

        var field = value.GetType().GetField(name, BindingFlags.Public | BindingFlags.Static);
        var description = field?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        if (!string.IsNullOrEmpty(description))
            return description;

        var display = field?.GetCustomAttribute<DisplayAttribute>()?.GetName();
        return string.IsNullOrEmpty(display) ? name : display;
    }
}
