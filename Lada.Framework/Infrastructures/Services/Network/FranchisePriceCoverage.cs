using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// What the current franchise price version covers. The newest upload wins when more than one
/// version is flagged current.
/// </summary>
public static class FranchisePriceCoverage
{
    public static IQueryable<int> CurrentVersionId(IQueryable<FranchisePriceVersion> versions) =>
        versions.Where(v => v.IsCurrent).OrderByDescending(v => v.UploadedAt).ThenByDescending(v => v.Id).Select(v => v.Id).Take(1);

    /// <summary>Two-level provinces having at least one price line in the current version.</summary>
    public static IQueryable<Location> PricedProvinces(this IQueryable<Location> locations,
        IQueryable<FranchisePriceVersion> versions, IQueryable<FranchisePriceLine> lines)
    {
        var current = CurrentVersionId(versions);
        return locations
            .Where(p => !p.IsDeleted && p.Level == 1 && p.LevelType == LocationLevelType.TwoLevel)
            .Where(p => lines.Any(l => l.ProvinceId == p.Id && current.Contains(l.VersionId)));
    }
}
