/*
 * Budget kinds for ads, where Unknown is 0 and is the default.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum AdsBudgetType
{
    [Description("Không xác định")]
    Unknown = 0,
    [Description("Theo ngày")]
    Daily = 1,
    [Description("Trọn đời")]
    Total = 2,
}
