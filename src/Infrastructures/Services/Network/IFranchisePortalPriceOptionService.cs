/*
 * Supplies province, tier and ward choices for portal price pickers, each requested with a
 * FranchisePortalActor.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchisePortalPriceOptionService
{
    Task<List<FranchisePortalPriceProvinceOption>> GetProvincesAsync(FranchisePortalActor actor);

    Task<List<FranchisePackageTierItem>> GetTiersAsync(FranchisePortalActor actor);

    /// <summary>
    /// Wards are narrowed by province id and a keyword.
    /// </summary>
    Task<List<FranchisePortalPriceWardOption>> GetWardsAsync(int provinceId, string keyword,
        FranchisePortalActor actor);
}
