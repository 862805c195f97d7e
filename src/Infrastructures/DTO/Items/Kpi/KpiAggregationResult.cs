/*
 * Groups the per-metric items for one subject and one period, with the period bounds, month counts
 * and totals. Items starts as an empty list, so callers can add to it without a null check.
 */
using System;
using System.Collections.Generic;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiAggregationResult
    {
        public KpiSubjectKind SubjectKind { get; set; }
        public int SubjectId { get; set; }
        public string SubjectName { get; set; } = string.Empty;
        public KpiPeriodType PeriodType { get; set; }
        public int PeriodYear { get; set; }
        public int PeriodIndex { get; set; }
        public DateTimeOffset FromDate { get; set; }
        public DateTimeOffset ToDate { get; set; }
        public int ClosedMonthCount { get; set; }
        public int UnclosedMonthCount { get; set; }
        public string? Note { get; set; }
        public List<KpiAggregationItem> Items { get; set; } = new();
        /// <summary>
        /// TotalWeight, TotalScore and PendingCount are stored values, not computed from Items, so
        /// they must be filled in alongside the list.
        /// </summary>
        public decimal TotalWeight { get; set; }
        public decimal TotalScore { get; set; }
        public int PendingCount { get; set; }
    }
}
