using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Kpi;

/// <summary>
/// Save outcome for a KPI assignment, with the overall weight total across all assignees.
/// </summary>
public class KpiAssignmentSaveResult : BaseResult
{
    /// <summary>
    /// Tổng trọng số tổng quát (tất cả đầu mối)
    /// </summary>
    public decimal TotalWeight { get; set; }

    /// <summary>
    /// Cảnh báo về trọng số (nếu có)
    /// </summary>
    public string? WeightWarning { get; set; }
}
