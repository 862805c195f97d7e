using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Display texts of enum values: the [Description] (or [Display(Name)]) of the member, else its
/// name; among aliases of one value, the member that carries a text.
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
        // Where several names share the value (aliases), the one that carries a text speaks for it.
        var field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => Equals(f.GetValue(null), value))
            .OrderByDescending(f => f.IsDefined(typeof(DescriptionAttribute)) || f.IsDefined(typeof(DisplayAttribute)))
            .FirstOrDefault();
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
