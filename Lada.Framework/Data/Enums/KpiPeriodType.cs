using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kỳ đánh giá KPI định kỳ.
/// </summary>
public enum KpiPeriodType
{
    [Description("Quý")]
    Quarterly = 1,
    [Description("Năm")]
    Annual = 2,
    [Description("Quý")]
    Quarter = Quarterly,
    [Description("Năm")]
    Year = Annual
}
