using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Nguồn gốc mốc lắp đặt của phụ tùng.
/// </summary>
public enum ComponentSource
{
    [Description("Theo xe mới")]
    FactoryNew = 1,
    [Description("Theo sổ bảo dưỡng")]
    Logbook = 2,
    [Description("Theo mốc xuất xưởng")]
    Factory = 3,
    [Description("Nhập tay")]
    Manual = 4
}
