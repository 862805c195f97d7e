/*
 * Holds the outcome of one KPI assignment. It records the actual value, completion percent and
 * weighted score, an optional numerator and denominator, a manual override value with its reason,
 * and detail JSON.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Kết quả đã chốt (hay chạy thử) của một chỉ tiêu.
/// </summary>
public class KpiResult : BaseEntityWithKey<int>
{
    public int AssignmentId { get; set; }
    public decimal ActualValue { get; set; }
    public decimal CompletionPercent { get; set; }
    public decimal WeightedScore { get; set; }
    public decimal? Numerator { get; set; }
    public decimal? Denominator { get; set; }
    public decimal? ManualValue { get; set; }
    public string? ManualReason { get; set; }
    public string? DetailJson { get; set; }
    /// <summary>
    /// IsTrial separates trial runs from closed results; ClosedTime is nullable for results not yet
    /// closed.
    /// </summary>
    public bool IsTrial { get; set; }
    public DateTimeOffset? ClosedTime { get; set; }
    public int ClosedById { get; set; }
    public virtual KpiAssignment? Assignment { get; set; }
}
