/*
 * Describes one metric target assigned to a subject for a single year and month, with weight, cap,
 * status and who assigned it. Each enum sits beside a string counterpart.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiAssignmentItem
    {
        public int Id { get; set; }
        public int MetricId { get; set; }
        public string MetricCode { get; set; } = string.Empty;
        public string MetricName { get; set; } = string.Empty;
        public string MetricUnit { get; set; } = string.Empty;

        /// <summary>Enum int cua KpiSubjectKind (dung khi save con tro ve goi lai).</summary>
        public Lada.Framework.Data.Enums.KpiSubjectKind SubjectKind { get; set; }

        /// <summary>
        /// SubjectKindStr is a separate string, and nothing here keeps it in step with SubjectKind,
        /// so both must be set together when the object is filled.
        /// </summary>
        public string SubjectKindStr { get; set; } = string.Empty;
        public int SubjectId { get; set; }
        public string SubjectName { get; set; } = string.Empty;
        public int PeriodYear { get; set; }
        public int PeriodMonth { get; set; }
        public decimal TargetValue { get; set; }
        public decimal Weight { get; set; }
        public decimal CapPercent { get; set; }

        /// <summary>Enum int cua KpiAssignmentStatus.</summary>
        public Lada.Framework.Data.Enums.KpiAssignmentStatus Status { get; set; }

        public string StatusStr { get; set; } = string.Empty;
        public int AssignedById { get; set; }
        public string AssignedByName { get; set; } = string.Empty;
        public string? Note { get; set; }
        /// <summary>
        /// CreatedTime is nullable while the other fields default to zero or empty, so readers must
        /// handle a missing time.
        /// </summary>
        public DateTimeOffset? CreatedTime { get; set; }
    }
}
