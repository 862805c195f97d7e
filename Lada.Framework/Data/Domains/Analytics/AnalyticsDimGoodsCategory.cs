/*
 * Holds one goods category as a flat analytics row with no audit fields. ParentId is nullable, and
 * PricingMode is null when no mode is set.
 */
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Chiều loại hàng cho phân tích.</summary>
public class AnalyticsDimGoodsCategory
{
    public int CategoryId { get; set; }
    public string Name { get; set; }
    public int? ParentId { get; set; }
    public GoodsPricingMode? PricingMode { get; set; }
    public bool IsActive { get; set; }
}
