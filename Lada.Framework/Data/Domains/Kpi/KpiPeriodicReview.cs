/*
 * Stores one quarterly or yearly KPI review of a subject named by SubjectKind and SubjectId, for
 * the period given by PeriodType, PeriodYear and PeriodIndex.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Đánh giá KPI theo quý hay năm.
/// </summary>
public class KpiPeriodicReview : BaseEntityWithKey<int>
{
    public KpiSubjectKind SubjectKind { get; set; }
    /// <summary>
    /// SubjectId has no navigation property, so the table it refers to depends on SubjectKind.
    /// </summary>
    public int SubjectId { get; set; }
    public KpiPeriodType PeriodType { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodIndex { get; set; }
    public decimal? AggregatedScore { get; set; }
    public int? Rating { get; set; }
    public string? ReviewNote { get; set; }
    public string? Recommendation { get; set; }
    public int ReviewedById { get; set; }
    public DateTimeOffset? ReviewedTime { get; set; }
    public KpiReviewStatus Status { get; set; }
}
