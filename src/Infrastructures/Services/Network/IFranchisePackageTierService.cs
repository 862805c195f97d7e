/*
 * Reads and updates franchise package tiers; both calls take a FranchisePriceActor.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchisePackageTierService
{
    Task<FranchisePackageTierListItem> GetAsync(FranchisePriceActor actor);

    Task<FranchisePackageTierResult> UpdateAsync(FranchisePackageTierUpdateModel model,
        FranchisePriceActor actor);
}
