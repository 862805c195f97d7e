/*
 * Holds one location as a flat analytics dimension row with no audit fields. Level is a raw int
 * while LevelType uses the LocationLevelType enum, and ParentId and ProvinceCode are nullable.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Categories;

namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Chiều địa danh (tỉnh, phường) cho phân tích.</summary>
public class AnalyticsDimLocation
{
    public int LocationId { get; set; }
    public int? CategoryId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public int Level { get; set; }
    public LocationLevelType LevelType { get; set; }
    public int? ParentId { get; set; }
    public string? ProvinceCode { get; set; }
    /// <summary>
    /// Surcharge is a non-null decimal, so a location without a surcharge holds 0.
    /// </summary>
    public decimal Surcharge { get; set; }
    public bool IsRemote { get; set; }
    public GoodsPricingMode? PricingMode { get; set; }
    public bool IsActive { get; set; }
}
