/*
 * Declares row shapes for analytics reference data: route price lines, fee configuration values,
 * goods category names and remote wards with their surcharge, plus a holder that groups these
 * lists alongside route rows for one snapshot.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// One price line, linked to its route by RouteId; category and option ids may be absent.
/// </summary>
public sealed class AnalyticsPriceLineRow
{
    public int PriceId { get; init; }
    public int RouteId { get; init; }
    public int? GoodsCategoryId { get; init; }
    public int? OptionId { get; init; }
    public string? OptionLabel { get; init; }
    public PriceType PriceType { get; init; }
    public decimal MinWeightKg { get; init; }
    public decimal MaxWeightKg { get; init; }
    public decimal StepWeightKg { get; init; }
    public decimal Value { get; init; }
    public int DisplayOrder { get; init; }
}

public sealed class AnalyticsFeeConfigLineRow
{
    public int FeeConfigId { get; init; }
    /// <summary>
    /// Code defaults to an empty string, never null, when not set.
    /// </summary>
    public string Code { get; init; } = string.Empty;
    public decimal Value { get; init; }
    /// <summary>
    /// Either effective bound may be missing on a fee config row.
    /// </summary>
    public DateTime? EffectiveFrom { get; init; }
    public DateTime? EffectiveTo { get; init; }
}

public sealed class AnalyticsGoodsNameRow
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
}

public sealed class AnalyticsRemoteWardRow
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? ProvinceCode { get; init; }
    public decimal Surcharge { get; init; }
}

/// <summary>
/// Bản chụp bảng tham chiếu (tuyến, giá, cấu hình phí, loại hàng, phường xa) cho analytics.
/// </summary>
public sealed class AnalyticsPriceTables
{
    /// <summary>
    /// Lists are settable and start empty, so an unfilled table reads as zero rows rather than
    /// null.
    /// </summary>
    public IReadOnlyList<AnalyticsRouteRow> Routes { get; set; } = [];
    public IReadOnlyList<AnalyticsPriceLineRow> Prices { get; set; } = [];
    public IReadOnlyList<AnalyticsFeeConfigLineRow> FeeConfigs { get; set; } = [];
    public IReadOnlyList<AnalyticsGoodsNameRow> GoodsCategories { get; set; } = [];
    public IReadOnlyList<AnalyticsRemoteWardRow> RemoteWards { get; set; } = [];
}
