using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Chỉ tiêu KPI giao cho một nhân viên hay đại lý trong một tháng.
/// </summary>
public class KpiAssignment : BaseEntityWithKey<int>
{
    public int MetricId { get; set; }
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public decimal TargetValue { get; set; }
    public decimal Weight { get; set; }
    public decimal CapPercent { get; set; }
    public KpiAssignmentStatus Status { get; set; }
    public int AssignedById { get; set; }
    public string? Note { get; set; }
    public virtual KpiMetric? Metric { get; set; }
}
