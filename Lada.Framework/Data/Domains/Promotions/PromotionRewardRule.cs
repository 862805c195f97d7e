using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Promotions;

/// <summary>
/// Bậc thưởng hoàn tiền: a customer with MinOrders to MaxOrders applied orders in the period gets
/// RewardPercent of the fees or RewardFixedAmount, by RewardType.
/// </summary>
public class PromotionRewardRule : BaseEntityWithKey<int>
{
    public int PromotionProgramId { get; set; }
    public virtual PromotionProgram? PromotionProgram { get; set; }
    public int MinOrders { get; set; }
    public int MaxOrders { get; set; }
    public RewardType RewardType { get; set; }
    public decimal RewardPercent { get; set; }
    public decimal RewardFixedAmount { get; set; }
    public string? Description { get; set; }
}
