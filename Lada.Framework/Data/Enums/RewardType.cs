using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại thưởng của quy tắc thưởng theo số đơn.
/// </summary>
public enum RewardType
{
    [Description("Theo %")] Percentage = 1,
    [Description("Số tiền cố định")] FixedAmount = 2,
}
