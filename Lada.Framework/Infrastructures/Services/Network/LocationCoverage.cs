using Lada.Framework.Data.Domains.Categories;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Địa giới theo đơn vị hành chính mới (tỉnh → xã): tỉnh cấp 1, phường/xã cấp 3 nằm thẳng dưới tỉnh,
/// chỉ những dòng 2 cấp còn hiệu lực.
/// </summary>
public static class LocationCoverage
{
    public static IQueryable<Location> TwoLevelProvinces(this IQueryable<Location> locations) =>
        locations.Where(l => !l.IsDeleted && l.Level == 1 && l.LevelType == LocationLevelType.TwoLevel);

    public static IQueryable<Location> TwoLevelWards(this IQueryable<Location> locations) =>
        locations.Where(l => !l.IsDeleted && l.Level == 3 && l.LevelType == LocationLevelType.TwoLevel);

    /// <summary>Wards some agency already serves (the location carries its agency).</summary>
    public static IQueryable<Location> CoveredWards(this IQueryable<Location> locations) =>
        locations.TwoLevelWards().Where(l => l.AgencyId > 0);
}
