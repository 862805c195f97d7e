/*
 * Request models for monthly KPI work: assigning metric targets to a subject for a year and month,
 * copying assignments between periods, closing a period, entering manual values, defining metrics,
 * and recording or finalizing periodic reviews. Each subject is named by a kind together with an
 * id, so the two fields are read as a pair.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;

public class KpiAssignmentModel
{
    public int Id { get; set; }
    public int MetricId { get; set; }
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public decimal TargetValue { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// Starts at 120, so a request that omits this field keeps that value after binding.
    /// </summary>
    public decimal CapPercent { get; set; } = 120m;
    public string? Note { get; set; }
}

public class KpiAssignmentAssignModel
{
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
}

/// <summary>
/// Copies between a source and a target period for the same subject, with each period given as a
/// separate year and month.
/// </summary>
public class KpiAssignmentCopyModel
{
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public int FromPeriodYear { get; set; }
    public int FromPeriodMonth { get; set; }
    public int ToPeriodYear { get; set; }
    public int ToPeriodMonth { get; set; }
}

public class KpiPeriodCloseModel
{
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
}

public class KpiManualValueModel
{
    public int AssignmentId { get; set; }
    public decimal ManualValue { get; set; }
    public string? ManualReason { get; set; }
}

public class KpiMetricModel
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public KpiSubjectKind ApplicableTo { get; set; }
    public KpiSourceType SourceType { get; set; }
    public string? SourceCode { get; set; }
    /// <summary>
    /// Starts as HigherIsBetter, and IsActive starts as true, whenever a request leaves these
    /// fields out.
    /// </summary>
    public KpiDirection Direction { get; set; } = KpiDirection.HigherIsBetter;
    public bool IsActive { get; set; } = true;
}

public class KpiPeriodicReviewModel
{
    public int Id { get; set; }
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public KpiPeriodType PeriodType { get; set; }
    public int PeriodYear { get; set; }
    /// <summary>Chỉ có ý nghĩa với type Quarter (1..4) / Half (1..2); Month/Year = 0.</summary>
    public int PeriodIndex { get; set; }
    public int? Rating { get; set; }
    public string? ReviewNote { get; set; }
    public string? Recommendation { get; set; }
}

public class KpiPeriodicReviewFinalizeModel
{
    public int Id { get; set; }
}
