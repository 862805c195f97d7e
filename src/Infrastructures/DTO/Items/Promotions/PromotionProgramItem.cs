/*
 * Describes one promotion program with its discount settings, schedule, status, budget and usage
 * totals, and the number of codes under it.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions
{
    public class PromotionProgramItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public PromotionType PromotionType { get; set; }
        /// <summary>
        /// Each enum here travels with its own display string; neither PromotionTypeDisplay nor
        /// StatusDisplay is derived from its enum in this class.
        /// </summary>
        public string PromotionTypeDisplay { get; set; } = string.Empty;
        public decimal DiscountValue { get; set; }
        public decimal MaxDiscountValue { get; set; }
        public DateTimeOffset StartAt { get; set; }
        public DateTimeOffset EndAt { get; set; }
        public PromotionStatus Status { get; set; }
        public string StatusDisplay { get; set; } = string.Empty;
        public bool AppliesAutomatically { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Budget and usage are stored as independent pairs; no property here computes what remains
        /// or checks that the used value stays within the total.
        /// </summary>
        public decimal BudgetTotal { get; set; }
        public decimal BudgetUsed { get; set; }
        public int UsageLimitTotal { get; set; }
        public int UsageCount { get; set; }
        public int CodeCount { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
        public DateTimeOffset? UpdatedTime { get; set; }
        public string CreatedByUserName { get; set; } = string.Empty;
    }
}
