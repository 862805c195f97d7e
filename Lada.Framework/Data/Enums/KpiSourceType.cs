using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Nguồn giá trị thực của chỉ số.
/// </summary>
public enum KpiSourceType
{
    [Description("Nhập tay")]
    ManualInput = 1,
    [Description("Tự động tính")]
    AutomaticQuery = 2,
    [Description("Tự động tính")]
    Auto = AutomaticQuery,
    [Description("Tự động tính")]
    System = AutomaticQuery,
    [Description("Tự động tính")]
    Calculated = AutomaticQuery
}
