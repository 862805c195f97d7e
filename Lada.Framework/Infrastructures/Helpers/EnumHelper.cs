using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Display texts of enum values: the [Description] (or [Display(Name)]) of the member, else its
/// name.
/// </summary>
public static class EnumHelper
{
    public static string GetDescription(this Enum value)
    {
        if (value == null)
        {
            return string.Empty;
        }
        var name = value.ToString();
        var field = value.GetType().GetField(name, BindingFlags.Public | BindingFlags.Static);
        if (field == null)
        {
            return name;
        }
        var description = field.GetCustomAttribute<DescriptionAttribute>()?.Description;
        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }
        var display = field.GetCustomAttribute<DisplayAttribute>()?.GetName();
        return string.IsNullOrEmpty(display) ? name : display;
    }
}
