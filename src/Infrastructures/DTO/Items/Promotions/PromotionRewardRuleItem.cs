/*
 * Describes one reward rule of a promotion program: an order-count range and the reward it grants.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions
{
    public class PromotionRewardRuleItem
    {
        public int Id { get; set; }
        public int PromotionProgramId { get; set; }
        public int MinOrders { get; set; }
        public int MaxOrders { get; set; }
        public decimal RewardPercent { get; set; }
        public decimal RewardFixedAmount { get; set; }
        /// <summary>
        /// RewardType is a raw int, not an enum, and RewardTypeDisplay is set separately and may be
        /// null.
        /// </summary>
        public int RewardType { get; set; }
        public string? RewardTypeDisplay { get; set; }
        public string? Description { get; set; }
    }
}
