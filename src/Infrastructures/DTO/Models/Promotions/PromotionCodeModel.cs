/*
 * Describes a single promotion code and a request to generate many codes for one program.
 * Generation takes a prefix of at most 20 characters, a quantity, a code length that defaults to 8
 * and a per-code usage limit that defaults to 1.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;

public class PromotionCodeModel
{
    public int Id { get; set; }

    public int PromotionProgramId { get; set; }

    /// <summary>
    /// Required treats the default empty string as missing, so Code must be sent; 50 characters is
    /// the upper bound.
    /// </summary>
    [Required(ErrorMessage = "Mã khuyến mãi là bắt buộc")]
    [MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    public int? AssignedCustomerId { get; set; }

    public int UsageLimit { get; set; }

    public DateTimeOffset? StartAt { get; set; }

    public DateTimeOffset? EndAt { get; set; }

    public PromotionCodeStatus Status { get; set; }


    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class GenerateCodesModel
{
    public int PromotionProgramId { get; set; }

    [MaxLength(20)]
    public string Prefix { get; set; } = string.Empty;

    public int Quantity { get; set; }

    public int CodeLength { get; set; } = 8;

    public int UsageLimitPerCode { get; set; } = 1;

    public DateTimeOffset? StartAt { get; set; }

    public DateTimeOffset? EndAt { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
