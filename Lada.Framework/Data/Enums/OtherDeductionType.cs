using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// How an other deduction on a payslip is given: a fixed amount, or a percent of gross income.
/// </summary>
public enum OtherDeductionType
{
    [Description("Số tiền")]
    Amount = 0,
    [Description("Phần trăm thu nhập gộp")]
    Percent = 1
}
