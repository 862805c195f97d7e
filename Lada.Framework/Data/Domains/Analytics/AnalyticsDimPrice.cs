/*
 * Holds one price-table line as a flat analytics row tied to a fee config. It has an optional
 * route, goods category and option, a weight band with its step, and an effective period.
 */
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Chiều dòng bảng giá cho phân tích.</summary>
public class AnalyticsDimPrice
{
    public int PriceId { get; set; }
    public int FeeConfigId { get; set; }
    public string Code { get; set; }
    public int? RouteId { get; set; }
    public int? GoodsCategoryId { get; set; }
    public int? OptionId { get; set; }
    public string? OptionLabel { get; set; }
    public PriceType PriceType { get; set; }
    public decimal MinWeightKg { get; set; }
    public decimal MaxWeightKg { get; set; }
    public decimal StepWeightKg { get; set; }
    public decimal Value { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// EffectiveFrom and EffectiveTo are nullable, so a line can have an open start or an open end.
    /// </summary>
    public DateTimeOffset? EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveTo { get; set; }
}
