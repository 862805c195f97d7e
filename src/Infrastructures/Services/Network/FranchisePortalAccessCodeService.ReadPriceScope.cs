/*
 * Builds price-scope views for franchise portal access codes from their ward-level price rows: a
 * detailed scope for one code and summaries for a batch of codes. Both paths read only rows that
 * have a ward, in Id order. They resolve province names through ProvinceNamesAsync and choose a
 * package tier from the row count with FranchisePackageTierRules.TierFor. The detailed path also
 * looks up ward display names in the location catalogue.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchisePortalAccessCodeService : IFranchisePortalAccessCodeService
{
    /// <summary>
    /// Returns null when the code has no ward rows.
    /// </summary>
    async Task<FranchisePortalAccessPriceScopeItem?> ReadPriceScopeAsync(int accessCodeId, IReadOnlyList<Lada.Framework.Data.Domains.Network.FranchisePackageTier> tiers)
    {
        var priceRows = await _priceItemRepository.Query().AsNoTracking()
            .Where(x => x.AccessCodeId == accessCodeId
                        && x.WardId != null)
            .OrderBy(x => x.Id)
            .Select(x => new { WardId = x.WardId!.Value, x.Name, x.ProvinceId })
            .ToListAsync();
        if (priceRows.Count == 0) return null;

        Dictionary<int, string> provinceNames = await ProvinceNamesAsync(priceRows.Select(x => x.ProvinceId));
        // A row's Name is its province name, so ward names come from the catalogue.
        var wardIds = priceRows.Select(x => x.WardId).Distinct().ToList();
        // A ward missing from the catalogue gets an empty WardName rather than failing the read.
        var wards = await _locationRepository.Query().AsNoTracking()
            .Where(l => wardIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Prefix, l.Name })
            .ToDictionaryAsync(l => l.Id);
        // The tier is chosen from the number of rows, not distinct wards, so a ward listed twice
        // counts twice; with 3 rows this is TierFor(tiers, 3).
        FranchisePackageTierMatch match = FranchisePackageTierRules.TierFor(tiers, priceRows.Count);

        return new FranchisePortalAccessPriceScopeItem
        {
            ProvinceName = JoinProvinces(priceRows.Select(x => x.ProvinceId), provinceNames),
            Wards = priceRows.Select(x => new FranchisePortalAccessPriceWardItem
            {
                WardId = x.WardId,
                WardName = wards.TryGetValue(x.WardId, out var w) ? FranchiseWardNames.DisplayName(w.Prefix, w.Name) : string.Empty,
                ProvinceId = x.ProvinceId,
                ProvinceName = x.Name,
            }).ToList(),
            TierName = match.Tier?.Name,
            TierLabel = match.Tier?.Label,
            TierMessage = match.BelowMinimumText
        };
    }

    /// <summary>
    /// Keys are access code ids.
    /// </summary>
    async Task<Dictionary<int, PriceSummary>> ReadPriceSummariesAsync(IReadOnlyCollection<int> accessCodeIds)
    {
        Dictionary<int, PriceSummary> result = new();
        // An empty id set returns an empty dictionary without querying.
        if (accessCodeIds.Count == 0)
            return result;
        var priceRows = await _priceItemRepository.Query().AsNoTracking()
            .Where(x => accessCodeIds.Contains(x.AccessCodeId)
                        && x.WardId != null)
            .OrderBy(x => x.Id)
            .Select(x => new { x.AccessCodeId, x.ProvinceId })
            .ToListAsync();
        if (priceRows.Count == 0)
            return result;
        Dictionary<int, string> provinceNames = await ProvinceNamesAsync(priceRows.Select(x => x.ProvinceId));
        // Tiers are read once and shared by every group.
        List<Lada.Framework.Data.Domains.Network.FranchisePackageTier> tiers = await ReadTiersAsync();
        // Codes with no ward rows get no entry, so callers must allow for missing keys.
        foreach (var group in priceRows.GroupBy(x => x.AccessCodeId))
            result[group.Key] = Summarize(FranchisePackageTierRules.TierFor(tiers, group.Count()), JoinProvinces(group.Select(x => x.ProvinceId), provinceNames));
        return result;
    }
}
