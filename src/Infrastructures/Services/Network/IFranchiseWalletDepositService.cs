/*
 * Records franchise wallet deposits and lists them, optionally by agency id, for an
 * InternalPriceActor.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchiseWalletDepositService
{
    Task<InternalPriceResult<FranchiseDepositItem>> RecordAsync(FranchiseDepositCreateModel model,
        InternalPriceActor actor);

    Task<InternalPriceResult<List<FranchiseDepositItem>>> ListAsync(int? agencyId,
        InternalPriceActor actor);
}
