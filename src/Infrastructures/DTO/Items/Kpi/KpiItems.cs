/*
 * Carries KPI data: per-subject progress with weighted totals, the reclose window of a monthly
 * period, the stored result of one metric for one subject, a period-close summary, and subject
 * options. Throughout, a subject is identified by a KpiSubjectKind with an id, and a period by its
 * year and month. These types hold the values and compute none of them.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;

public class KpiProgressSubjectItem
{
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public string SubjectName { get; set; } = string.Empty;
    public decimal TotalWeight { get; set; }
    public decimal TotalScore { get; set; }
    public int PendingCount { get; set; }
    /// <summary>
    /// Starts as an empty list, so a subject with no items can still carry zero totals.
    /// </summary>
    public List<KpiProgressItem> Items { get; set; } = new();
}

public class KpiRecloseWindowItem
{
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public DateTimeOffset PeriodEnd { get; set; }
    public bool IsPeriodEnded { get; set; }
    public int RecloseWindowDays { get; set; }
    /// <summary>
    /// RecloseDeadline, IsRecloseWindowOpen and RemainingDays are stored, not derived here from
    /// PeriodEnd and RecloseWindowDays, so whoever fills the item must keep them consistent.
    /// </summary>
    public DateTimeOffset RecloseDeadline { get; set; }
    public bool IsRecloseWindowOpen { get; set; }
    public int RemainingDays { get; set; }
    /// <summary>
    /// Nullable, unlike the other flags, so the closed state can be left unset.
    /// </summary>
    public bool? IsClosed { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class KpiResultItem
{
    public int Id { get; set; }
    public int AssignmentId { get; set; }
    public int MetricId { get; set; }
    public string MetricCode { get; set; } = string.Empty;
    public string MetricName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public KpiSubjectKind SubjectKind { get; set; }
    public int SubjectId { get; set; }
    public string SubjectName { get; set; } = string.Empty;
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public decimal TargetValue { get; set; }
    public decimal ActualValue { get; set; }
    /// <summary>
    /// CompletionPercent and WeightedScore are stored alongside TargetValue, ActualValue and
    /// Weight. This type does not compute them.
    /// </summary>
    public decimal CompletionPercent { get; set; }
    public decimal Weight { get; set; }
    public decimal WeightedScore { get; set; }
    /// <summary>
    /// Nullable, so a result can carry no manual value and no reason.
    /// </summary>
    public decimal? ManualValue { get; set; }
    public string? ManualReason { get; set; }
    public bool IsTrial { get; set; }
    public DateTimeOffset? ClosedTime { get; set; }
    public int ClosedById { get; set; }
    public string ClosedByName { get; set; } = string.Empty;
    public string? DetailJson { get; set; }
}

public class KpiPeriodCloseSummary
{
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public bool IsTrial { get; set; }
    /// <summary>
    /// The counts cover results closed, updated and failed, and bonus records created and updated.
    /// BonusTotalAmount sums the bonus amounts.
    /// </summary>
    public int ClosedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int ErrorCount { get; set; }
    public int BonusCreatedCount { get; set; }
    public int BonusUpdatedCount { get; set; }
    public decimal BonusTotalAmount { get; set; }
    /// <summary>
    /// Starts empty. ErrorCount is a separate field and is not tied to this list's length here.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

public class KpiSubjectOptionItem
{
    public KpiSubjectKind SubjectKind { get; set; }
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
