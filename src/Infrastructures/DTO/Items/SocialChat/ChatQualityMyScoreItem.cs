/*
 * Gathers a staff member's overall chat quality score, its provisional state, sample and criteria
 * counts, scoring window, rank and per-criterion breakdown.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    public class ChatQualityMyScoreItem
    {
        public bool   HasScore           { get; set; }
        /// <summary>
        /// Score is non-nullable and reads 0 when unset, so HasScore is the flag kept beside it.
        /// </summary>
        public decimal Score             { get; set; }
        public decimal DistributionWeight { get; set; }
        public bool    IsProvisional     { get; set; }
        public string  ProvisionalReason { get; set; } = string.Empty;
        public int     TotalSample       { get; set; }
        public int     ScoredCriteriaCount { get; set; }
        public int     ActiveCriteriaCount { get; set; }
        public System.DateTimeOffset? ComputedAt { get; set; }
        public System.DateTimeOffset? WindowFrom { get; set; }
        public System.DateTimeOffset? WindowTo { get; set; }
        public int?    Rank              { get; set; }
        public int?    RankTotal         { get; set; }
        public bool    AffectsDistribution { get; set; }
        /// <summary>
        /// Starts as an empty list, so Criteria is not null on a freshly created item.
        /// </summary>
        public System.Collections.Generic.List<ChatQualityCriterionScoreItem> Criteria { get; set; }
            = new();
    }
}
