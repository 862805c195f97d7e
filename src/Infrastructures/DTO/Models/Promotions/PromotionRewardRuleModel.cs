/*
 * Defines one reward tier of a promotion program by a range of order counts, paying either a
 * percent or a fixed amount. RewardType defaults to FixedAmount.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;

public class PromotionRewardRuleModel
{
    public int Id { get; set; }
    public int PromotionProgramId { get; set; }
    public int MinOrders { get; set; }
    public int MaxOrders { get; set; }
    public RewardType RewardType { get; set; } = RewardType.FixedAmount;
    public decimal RewardPercent { get; set; }
    public decimal RewardFixedAmount { get; set; }
    public string? Description { get; set; }
}
