using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiProgressItem
    {
        public int AssignmentId { get; set; }
        public int MetricId { get; set; }
        public string MetricCode { get; set; } = string.Empty;
        public string MetricName { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public KpiDirection Direction { get; set; }
        public KpiSubjectKind SubjectKind { get; set; }
        public int SubjectId { get; set; }
        public string SubjectName { get; set; } = string.Empty;
        public int PeriodYear { get; set; }
        public int PeriodMonth { get; set; }
        public decimal TargetValue { get; set; }

        /// <summary>Null co y khi ratio dang tinh dang pha (V3.4).</summary>
        public decimal? ActualValue { get; set; }

        /// <summary>% hoan thanh CHUA kep CapPercent (so voi ActualValue da lam tron 2 chu so).</summary>
        public decimal CompletionPercent { get; set; }

        /// <summary>% hoan thanh sau kep Cap. Score tong co lam tron them 3 chu so o Phase receive, khong lam tron o day.</summary>
        public decimal CappedCompletionPercent { get; set; }

        public decimal Weight { get; set; }
        public decimal CapPercent { get; set; }
        /// <summary>
        /// WeightedScore is kept next to Weight and the capped percent, so the total can be summed
        /// without recomputing it.
        /// </summary>
        public decimal WeightedScore { get; set; }
        public KpiAssignmentStatus Status { get; set; }
        public KpiSourceType SourceType { get; set; }
        public string? Note { get; set; }
    }
}
