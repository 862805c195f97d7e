/*
 * Serves the option lists behind the franchise price filters: provinces priced in the current
 * version, tier bands in rule order, and a province's priced wards with their price and deposit.
 * Each public method first checks the caller's roles through CanReadAsync and returns an empty
 * list when the set-price-scope right is missing, so a denied caller looks the same as a caller
 * with no data. Queries run untracked, and name sorting and keyword matching happen in memory
 * after loading, using one shared Vietnamese-culture, case-insensitive comparer.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Option catalog feeding the franchise price filters: provinces with prices in the current version,
/// their two-level wards, and the ordered tier band table. Read-only and role-gated: callers need the
/// right to set the price scope.
/// </summary>
public class FranchisePortalPriceOptionService : IFranchisePortalPriceOptionService
{
    private readonly IRepository<FranchisePackageTier> _tierRepository;
    private readonly IRepository<FranchisePriceVersion> _versionRepository;
    private readonly IRepository<FranchisePriceLine> _lineRepository;
    private readonly IRepository<Lada.Framework.Data.Domains.Categories.Location> _locationRepository;
    private readonly IUserRoleResolver _roleResolver;
    /// <summary>
    /// Sorting happens only after rows are loaded, so this comparer, not the database collation,
    /// decides the order of both province and ward options.
    /// </summary>
    private static readonly StringComparer VietnameseComparer = StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("vi-VN"), ignoreCase: true);

    public FranchisePortalPriceOptionService(
        IRepository<FranchisePackageTier> tierRepository,
        IRepository<FranchisePriceVersion> versionRepository,
        IRepository<FranchisePriceLine> lineRepository,
        IRepository<Lada.Framework.Data.Domains.Categories.Location> locationRepository,
        IUserRoleResolver roleResolver)
    {
        _tierRepository = tierRepository;
        _versionRepository = versionRepository;
        _lineRepository = lineRepository;
        _locationRepository = locationRepository;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Gate shared by all three reads: it resolves the actor's roles and checks CanSetPriceScope,
    /// and a false result makes the caller return an empty list instead of throwing.
    /// </summary>
    private async Task<bool> CanReadAsync(FranchisePortalActor actor)
    {
        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        return FranchisePortalNavPermissions.ResolveAccess(roles).CanSetPriceScope;
    }

    /// <summary>Provinces having a price line in the current pricing version, ordered by name.</summary>
    public async Task<List<FranchisePortalPriceProvinceOption>> GetProvincesAsync(FranchisePortalActor actor)
    {
        if (!await CanReadAsync(actor)) { return new List<FranchisePortalPriceProvinceOption>(); }

        var rows = await FranchisePriceCoverage.PricedProvinces(
                _locationRepository.Query(), _versionRepository.Query(), _lineRepository.Query())
            .AsNoTracking()
            .Select(p => new { p.Id, p.Name })
            .ToListAsync();
        // A null province name becomes an empty string, so every option carries a non-null Name
        // before the in-memory sort.
        return rows.Select(p => new FranchisePortalPriceProvinceOption { Id = p.Id, Name = p.Name ?? string.Empty })
            .OrderBy(p => p.Name, VietnameseComparer)
            .ToList();
    }

    /// <summary>The tier bands, in the order given by the tier rules.</summary>
    public async Task<List<FranchisePackageTierItem>> GetTiersAsync(FranchisePortalActor actor)
    {
        if (!await CanReadAsync(actor)) { return new List<FranchisePackageTierItem>(); }

        var rows = await _tierRepository.Query().AsNoTracking().ToListAsync();
        // The query loads the tiers unordered because the ordering comes from
        // FranchisePackageTierRules.Ordered, not from the database.
        return FranchisePackageTierService.ToItems(FranchisePackageTierRules.Ordered(rows));
    }

    /// <summary>Two-level wards of a province with their current-version price, filtered by keyword.</summary>
    public async Task<List<FranchisePortalPriceWardOption>> GetWardsAsync(int provinceId, string? keyword,
        FranchisePortalActor actor)
    {
        var options = new List<FranchisePortalPriceWardOption>();
        // Because || evaluates left to right, a province id of zero or below returns at once
        // without a role lookup.
        if (provinceId <= 0 || !await CanReadAsync(actor))
        {
            return options;
        }

        // Casting to int? makes FirstOrDefaultAsync yield null when there is no current version,
        // instead of 0, which would otherwise read as a real version id.
        var currentVersionId = await FranchisePriceCoverage.CurrentVersionId(_versionRepository.Query())
            .Select(id => (int?)id)
            .FirstOrDefaultAsync();
        if (currentVersionId == null)
        {
            return options;
        }

        var priceLines = await _lineRepository.Query()
            .AsNoTracking()
            .Where(l => l.VersionId == currentVersionId.Value && l.ProvinceId == provinceId)
            .Select(l => new { l.WardId, l.FranchisePrice, l.VolumeDeposit })
            .ToListAsync();
        if (priceLines.Count == 0)
        {
            return options;
        }
        // If the current version holds several lines for one ward, only the first one returned is
        // kept, so ToDictionary never meets a duplicate key.
        var priceByWard = priceLines
            .GroupBy(l => l.WardId)
            .ToDictionary(g => g.Key, g => g.First());

        // Only wards directly under the province are loaded here; the ones without a price line
        // are dropped in the projection below.
        var wardRows = await LocationCoverage.TwoLevelWards(_locationRepository.Query())
            .AsNoTracking()
            .Where(w => w.ParentId == provinceId)
            .Select(w => new { w.Id, w.Prefix, w.Name })
            .ToListAsync();

        // Keep only wards that carry a price line; sort by the resolved name, then by the display name,
        // and filter by the diacritic-insensitive keyword on the display name.
        var filtered = wardRows
            .Where(w => priceByWard.ContainsKey(w.Id))
            .Select(w => new
            {
                BareName = FranchiseWardNames.ResolveName(w.Prefix, w.Name),
                Option = new FranchisePortalPriceWardOption
                {
                    WardId = w.Id,
                    WardName = FranchiseWardNames.DisplayName(w.Prefix, w.Name),
                    WardType = FranchiseWardNames.ResolveType(w.Prefix, w.Name),
                    FranchisePrice = priceByWard[w.Id].FranchisePrice,
                    VolumeDeposit = priceByWard[w.Id].VolumeDeposit
                }
            });
        // A null keyword counts as empty, and both the keyword and each ward display name pass
        // through Unsign before the ordinal Contains; an empty needle skips filtering, so every
        // priced ward is returned.
        var needle = FranchisePriceService.Unsign(keyword ?? string.Empty);
        if (needle.Length > 0)
        {
            filtered = filtered.Where(o => FranchisePriceService.Unsign(o.Option.WardName).Contains(needle, StringComparison.Ordinal));
        }

        // The Where, Select and keyword filter are deferred and run only here, once. Wards whose
        // resolved names are equal, such as two entries that differ only by prefix, are then
        // ordered by their display names.
        return filtered
            .OrderBy(o => o.BareName, VietnameseComparer)
            .ThenBy(o => o.Option.WardName, VietnameseComparer)
            .Select(o => o.Option)
            .ToList();
    }
}
