/*
 * Holds one metric's aggregated figures for a subject over a span of months as a plain data class
 * with no logic of its own. String members start empty, while Note, ActualValue, Numerator and
 * Denominator may stay null.
 */
using System;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiAggregationItem
    {
        public int MetricId { get; set; }
        public string MetricCode { get; set; } = string.Empty;
        public string MetricName { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public KpiDirection Direction { get; set; }
        public KpiSourceType SourceType { get; set; }
        public decimal TargetValue { get; set; }

        /// <summary>
        /// Null chi khi ratio metric co denominator = 0 (truong V3.4 dung can tren).
        /// </summary>
        public decimal? ActualValue { get; set; }

        /// <summary>
        /// Numerator and Denominator are nullable, so a reader must handle a missing value before
        /// dividing; IsRatio is a separate flag, and the class does not tie it to them.
        /// </summary>
        public decimal? Numerator { get; set; }
        public decimal? Denominator { get; set; }
        public bool IsRatio { get; set; }
        /// <summary>
        /// ClosedMonthCount, UnclosedMonthCount and AssignedMonthCount are independent counters
        /// with no relation enforced between them here.
        /// </summary>
        public int ClosedMonthCount { get; set; }
        public int UnclosedMonthCount { get; set; }
        public decimal CompletionPercent { get; set; }
        public decimal CappedCompletionPercent { get; set; }
        public decimal Weight { get; set; }
        public decimal CapPercent { get; set; }
        public decimal WeightedScore { get; set; }
        public int AssignedMonthCount { get; set; }
        public bool IsPointInTime { get; set; }
        public DateTimeOffset ActualFromDate { get; set; }
        public DateTimeOffset ActualToDate { get; set; }
        public string? Note { get; set; }
    }
}
