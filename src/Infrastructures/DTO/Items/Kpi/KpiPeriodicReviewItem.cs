/*
 * Records a periodic review of one subject for a period type, year and index. It holds an optional
 * aggregated score, rating, note and recommendation, plus the reviewer and the status.
 */
using System;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiPeriodicReviewItem
    {
        public int Id { get; set; }

        /// <summary>Enum int cua KpiSubjectKind — de BE tu aggregate truoc khi duyet.</summary>
        public KpiSubjectKind SubjectKind { get; set; }

        public string SubjectKindStr { get; set; } = string.Empty;
        public int SubjectId { get; set; }
        public string SubjectName { get; set; } = string.Empty;

        /// <summary>Enum int cua KpiPeriodType.</summary>
        public KpiPeriodType PeriodType { get; set; }

        public string PeriodTypeStr { get; set; } = string.Empty;
        public int PeriodYear { get; set; }
        public int PeriodIndex { get; set; }
        public string PeriodLabel { get; set; } = string.Empty;
        /// <summary>
        /// AggregatedScore, Rating and ReviewedTime are nullable, so a review row can exist without
        /// a score, rating or review time. ReviewedById is a plain int and has no such option.
        /// </summary>
        public decimal? AggregatedScore { get; set; }
        public int? Rating { get; set; }
        public string? ReviewNote { get; set; }
        public string? Recommendation { get; set; }
        public int ReviewedById { get; set; }
        public string ReviewedByName { get; set; } = string.Empty;
        public DateTimeOffset? ReviewedTime { get; set; }

        /// <summary>Enum int cua KpiReviewStatus.</summary>
        public KpiReviewStatus Status { get; set; }

        public string StatusStr { get; set; } = string.Empty;
    }
}
