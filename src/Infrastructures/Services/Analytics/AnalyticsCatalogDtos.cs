/*
 * These classes are the row shapes that the analytics catalog reader fills from the analytics
 * tables through Dapper, which matches columns to properties by name. Every property name must
 * match a column or alias in the reader's SQL. If a name does not match, Dapper leaves that
 * property at its default and raises no error. AnalyticsCatalogLists holds one list for each
 * result set in the catalog batch, and Wards stays null unless a province filter was given.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Một topic + trạng thái lần nạp cuối (từ analytics.LoadRun).</summary>
public sealed class AnalyticsTopicFreshness
{
    public string Topic { get; init; } = string.Empty;
    /// <summary>
    /// Holds the FinishedAt of the latest successful run, while the Last* fields below come from
    /// the topic's run with the highest Id, whatever its status.
    /// </summary>
    public DateTimeOffset? LastLoadedAt { get; init; }
    public string? LastStatus { get; init; }
    public DateTimeOffset? LastStartedAt { get; init; }
    public int? LastRowCount { get; init; }
    public string? LastMessage { get; init; }
    /// <summary>
    /// This can come from a different run than LastLoadedAt: it is taken from the newest successful
    /// run by Id that recorded a CoverFrom, not from the latest finish.
    /// </summary>
    public DateTime? CoverFrom { get; init; }
}

public sealed class AnalyticsAgencyRow
{
    public int Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public AgencyType Type { get; init; }
    public string ProvinceCode { get; init; } = string.Empty;
    public int ParentId { get; init; }
    /// <summary>
    /// This is the agency's own BranchId, whereas ParentId is always an int.
    /// </summary>
    public int? BranchId { get; init; }
    public bool IsActive { get; init; }
}

public sealed class AnalyticsProvinceRow
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// A province with no wards still returns a row because of the LEFT JOIN: COUNT of a null
    /// column gives 0 and the CASE gives 0, so neither count is null.
    /// </summary>
    public int WardCount { get; init; }
    public int RemoteWardCount { get; init; }
}

public sealed class AnalyticsWardRow
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsRemote { get; init; }
    public decimal Surcharge { get; init; }
}

public sealed class AnalyticsGoodsCategoryRow
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int ParentId { get; init; }
    public GoodsPricingMode? PricingMode { get; init; }
    public bool IsActive { get; init; }
}

public sealed class AnalyticsVehicleRow
{
    public string Code { get; init; } = string.Empty;
    public int AgencyId { get; init; }
    /// <summary>
    /// This comes from the joined agency row, not the vehicle, so it is null when no agency matches
    /// the vehicle's AgencyId.
    /// </summary>
    public int? BranchId { get; init; }
    public decimal? MaxPayloadKg { get; init; }
    public byte PayloadBasis { get; init; }
    public string? Model { get; init; }
    public bool IsActive { get; init; }
}

public sealed class AnalyticsRouteRow
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal DistanceMinKm { get; init; }
    public decimal DistanceMaxKm { get; init; }
}

public sealed class AnalyticsPriceSummaryRow
{
    public int RouteId { get; init; }
    /// <summary>
    /// Null when price lines have no category; SQL groups all null categories for one route into a
    /// single row.
    /// </summary>
    public int? GoodsCategoryId { get; init; }
    public int LineCount { get; init; }
    public decimal MinWeightKg { get; init; }
    public decimal MaxWeightKg { get; init; }
}

public sealed class AnalyticsFeeConfigRow
{
    public string Code { get; init; } = string.Empty;
    public decimal Value { get; init; }
    /// <summary>
    /// A code can have several rows; SQL Server sorts a null EffectiveFrom first within each code.
    /// </summary>
    public DateTime? EffectiveFrom { get; init; }
    public DateTime? EffectiveTo { get; init; }
}

/// <summary>Danh mục trả về cho <c>get_catalog_lists</c>.</summary>
public sealed class AnalyticsCatalogLists
{
    /// <summary>
    /// Each list defaults to an empty collection, so only Wards can be null.
    /// </summary>
    public IReadOnlyList<AnalyticsAgencyRow> Agencies { get; init; } = [];
    public IReadOnlyList<AnalyticsProvinceRow> Provinces { get; init; } = [];
    /// <summary>Phường/xã — chỉ khi lọc theo <c>province_code</c>, nếu không là null.</summary>
    public IReadOnlyList<AnalyticsWardRow>? Wards { get; init; }
    public IReadOnlyList<AnalyticsGoodsCategoryRow> GoodsCategories { get; init; } = [];
    public IReadOnlyList<AnalyticsVehicleRow> Vehicles { get; init; } = [];
    public IReadOnlyList<AnalyticsRouteRow> Routes { get; init; } = [];
    public IReadOnlyList<AnalyticsPriceSummaryRow> PublicPrices { get; init; } = [];
    public IReadOnlyList<AnalyticsFeeConfigRow> FeeConfigs { get; init; } = [];
}
