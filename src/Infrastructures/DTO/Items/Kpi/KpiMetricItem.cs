/*
 * Defines a KPI metric with code, name, unit, direction, the subject kind it applies to and its
 * source type. Each enum is carried with a separate string form.
 */
using System;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiMetricItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;

        /// <summary>Enum int cua KpiDirection (dung khi save con tro ve goi lai).</summary>
        public KpiDirection Direction { get; set; }

        public string DirectionStr { get; set; } = string.Empty;

        /// <summary>Enum int cua KpiSubjectKind.</summary>
        public KpiSubjectKind ApplicableTo { get; set; }

        public string ApplicableToStr { get; set; } = string.Empty;
        public KpiSourceType SourceType { get; set; }
        public string SourceTypeStr { get; set; } = string.Empty;
        /// <summary>
        /// SourceCode and CreatedTime are nullable, while the string forms default to empty, so
        /// readers must check the nullable ones before use.
        /// </summary>
        public string? SourceCode { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
    }
}
