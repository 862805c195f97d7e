using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Cách tính hoa hồng doanh số.
/// </summary>
public enum CommissionType
{
    [Description("Không hưởng hoa hồng")]
    None = 0,
    [Description("Tỷ lệ cố định")]
    FlatRate = 1,
    [Description("Theo bậc doanh số cá nhân")]
    Tiered = 2,
    [Description("Theo bậc doanh thu công ty")]
    CompanyRevenueTiered = 3
}
