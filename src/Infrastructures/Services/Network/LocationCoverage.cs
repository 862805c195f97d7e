using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Danh mục địa giới 2 cấp (tỉnh → phường/xã) mà bảng giá nhượng quyền bám theo, và các phường/xã
/// đang có chi nhánh phụ trách.
/// </summary>
public static class LocationCoverage
{
    /// <summary>Tỉnh/thành phố của danh mục 2 cấp, chưa xóa.</summary>
    public static IQueryable<Location> TwoLevelProvinces(this IQueryable<Location> locations) =>
        locations.Where(l => !l.IsDeleted && l.Level == 1 && l.LevelType == LocationLevelType.TwoLevel);

    /// <summary>Phường/xã của danh mục 2 cấp, chưa xóa (cấp 3 theo cột Level, cha là tỉnh).</summary>
    public static IQueryable<Location> TwoLevelWards(this IQueryable<Location> locations) =>
        locations.Where(l => !l.IsDeleted && l.Level == 3 && l.LevelType == LocationLevelType.TwoLevel);

    /// <summary>Phường/xã 2 cấp đã có chi nhánh phụ trách.</summary>
    public static IQueryable<Location> CoveredWards(this IQueryable<Location> locations) =>
        locations.TwoLevelWards().Where(l => l.AgencyId > 0);
}
