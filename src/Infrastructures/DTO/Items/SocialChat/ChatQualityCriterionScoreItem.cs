/*
 * Carries one quality criterion's result for a chat staff member with two sets of fields: a
 * scoring set with raw value, normalized score, direction and thresholds, and the per-day set
 * described on CriterionCode.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    public class ChatQualityCriterionScoreItem
    {
        /// <summary>
        /// Code and Name are separate from CriterionCode and CriterionName; nothing here copies one
        /// pair into the other.
        /// </summary>
        public string  Code              { get; set; } = string.Empty;
        public string  Name              { get; set; } = string.Empty;
        public string  Unit              { get; set; } = string.Empty;
        public decimal Weight            { get; set; }
        public decimal RawValue          { get; set; }
        public int     Sample            { get; set; }
        /// <summary>
        /// NormalizedScore is non-nullable and reads 0 when unset; CanScore is the flag kept beside
        /// it.
        /// </summary>
        public decimal NormalizedScore   { get; set; }
        public bool    CanScore          { get; set; }
        public ChatQualityDirection Direction { get; set; }
        public decimal GoodThreshold     { get; set; }
        public decimal BadThreshold      { get; set; }
        public string  ImprovementHint   { get; set; } = string.Empty;
        /// <summary>
        /// The per-day view of one criterion for the staff member's own score page; Score stays
        /// null when the criterion had no samples that day.
        /// </summary>
        public string  CriterionCode     { get; set; } = string.Empty;
        public string  CriterionName     { get; set; } = string.Empty;
        public string? ColorCode         { get; set; }
        /// <summary>
        /// Set on its own and not derived from Weight.
        /// </summary>
        public decimal WeightPercent     { get; set; }
        public int     SortOrder         { get; set; }
        public decimal? Score            { get; set; }
        public bool    IsSlipping        { get; set; }
        public bool    IsProvisional     { get; set; }
        public int     SampleCount       { get; set; }
    }
}
