using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái phiếu đánh giá KPI định kỳ.
/// </summary>
public enum KpiReviewStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đã chốt")]
    Finalized = 1
}
