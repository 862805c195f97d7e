using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Chỉ số KPI.
/// </summary>
public class KpiMetric : BaseEntityWithKey<int>
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Unit { get; set; }
    public KpiDirection Direction { get; set; }
    public KpiSubjectKind ApplicableTo { get; set; }
    public KpiSourceType SourceType { get; set; }
    /// <summary>Mã chương trình tính giá trị thực khi chỉ số tự động.</summary>
    public string? SourceCode { get; set; }
    public bool IsActive { get; set; }
}
