using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Cách tính thưởng KPI theo bậc điểm.
/// </summary>
public enum KpiBonusMode
{
    [Description("Số tiền cố định theo bậc")]
    FixedAmount = 1,
    [Description("Hệ số nhân với mức thưởng cơ sở")]
    Factor = 2,
    [Description("Số tiền cố định theo bậc")]
    Amount = FixedAmount,
    [Description("Số tiền cố định theo bậc")]
    TieredAmount = FixedAmount
}
