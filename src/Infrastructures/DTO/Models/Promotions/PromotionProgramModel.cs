/*
 * Describes a promotion program with its discount, validity window, budgets, usage limits and list
 * of conditions, all sent together in one request. Code and Name are required and capped in
 * length. The numeric limits and budgets carry no attributes and default to 0.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;

public class PromotionProgramModel
{
    public int Id { get; set; }

    [Required(ErrorMessage = "Mã chương trình là bắt buộc")]
    [MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "Tên chương trình là bắt buộc")]
    [MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(1000)]
    public string Description { get; set; } = string.Empty;

    public PromotionType PromotionType { get; set; }

    public decimal DiscountValue { get; set; }

    public decimal MaxDiscountValue { get; set; }

    /// <summary>
    /// StartAt and EndAt are non-nullable here, so an omitted value binds as the DateTimeOffset
    /// default rather than null.
    /// </summary>
    public DateTimeOffset StartAt { get; set; }

    public DateTimeOffset EndAt { get; set; }

    public PromotionStatus Status { get; set; }

    public bool AppliesAutomatically { get; set; }

    public bool Stackable { get; set; }

    public int Priority { get; set; }

    public decimal BudgetTotal { get; set; }

    public decimal BudgetPerDay { get; set; }

    public int UsageLimitTotal { get; set; }

    public int UsageLimitPerCustomer { get; set; }

    public int UsageLimitPerDay { get; set; }

    public List<PromotionConditionModel> Conditions { get; set; } = new();

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class PromotionConditionModel
{
    public int Id { get; set; }

    public PromotionConditionType ConditionType { get; set; }

    public PromotionConditionOperator Operator { get; set; }

    /// <summary>
    /// ValueJson is a plain string capped at 2000 characters. This model does not parse or check
    /// its JSON content.
    /// </summary>
    [MaxLength(2000)]
    public string ValueJson { get; set; } = string.Empty;

    [MaxLength(500)]
    public string Description { get; set; } = string.Empty;
}
