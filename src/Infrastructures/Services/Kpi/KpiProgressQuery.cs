using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

/// <summary>
/// Query for the KPI progress endpoint.
/// </summary>
public class KpiProgressQuery
{
    /// <summary>
    /// Year and month name the UTC+7 calendar month used by KpiPeriod.
    /// </summary>
    public int PeriodYear { get; set; }
    /// <summary>
    /// Expected in 1..12, as KpiPeriod month arithmetic builds dates from it.
    /// </summary>
    public int PeriodMonth { get; set; }

    /// <summary>Optional: only return rows for a specific subject kind.</summary>
    public KpiSubjectKind? SubjectKind { get; set; }

    /// <summary>Optional: only return rows for a specific subject id.</summary>
    public int? SubjectId { get; set; }
}
