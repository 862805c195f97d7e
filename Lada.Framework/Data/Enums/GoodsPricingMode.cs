using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Cách tính cước của một loại hàng: theo cân nặng hay giá cố định.</summary>
public enum GoodsPricingMode
{
    [Description("Theo cân nặng")]
    ByWeight = 0,
    [Description("Giá cố định")]
    Fixed = 1,
}
