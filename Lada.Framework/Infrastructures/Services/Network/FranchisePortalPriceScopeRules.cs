namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>The wards (and package) a code's price table is limited to; an empty list means no limit.</summary>
public sealed record FranchisePortalPriceScope(IReadOnlyList<int> WardIds, int? PackageId = null);

public static class FranchisePortalPriceScopeRules
{
    public const int MaxWards = 60;

    /// <summary>Positive ids, repeats dropped, order kept; at most <see cref="MaxWards"/>.</summary>
    public static (FranchisePortalPriceScope Scope, string? Invalid) Normalize(IEnumerable<int>? wardIds, int? packageId)
    {
        var ids = (wardIds ?? []).ToList();
        if (ids.Any(id => id <= 0))
            return (new FranchisePortalPriceScope([], null), "Danh sách phường/xã có mã không hợp lệ.");
        var distinct = ids.Distinct().ToList();
        if (distinct.Count > MaxWards)
            return (new FranchisePortalPriceScope([], null), $"Tối đa {MaxWards} phường/xã cho một mã.");
        return (new FranchisePortalPriceScope(distinct, packageId is > 0 ? packageId : null), null);
    }

    /// <summary>Same set of wards, whatever their order.</summary>
    public static bool Same(FranchisePortalPriceScope a, FranchisePortalPriceScope b) =>
        a.WardIds.ToHashSet().SetEquals(b.WardIds);
}
