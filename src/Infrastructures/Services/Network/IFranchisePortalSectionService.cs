/*
 * Manages portal sections: listing, detail, create, update, reorder and activation. Reads take no
 * actor, and every write takes a FranchisePortalActor.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchisePortalSectionService
{
    Task<List<FranchisePortalSectionItem>> ListAsync();

    Task<FranchisePortalSectionDetailItem> GetByIdAsync(int id);

    Task<FranchisePortalResult> CreateAsync(FranchisePortalSectionModel model, FranchisePortalActor actor);

    Task<FranchisePortalResult> UpdateAsync(FranchisePortalSectionModel model, FranchisePortalActor actor);

    /// <summary>
    /// The new order is given as a read-only list of section ids.
    /// </summary>
    Task<FranchisePortalResult> ReorderAsync(IReadOnlyList<int> ids, FranchisePortalActor actor);

    /// <summary>
    /// One call both activates and deactivates, chosen by isActive.
    /// </summary>
    Task<FranchisePortalResult> SetActiveAsync(int id, bool isActive, FranchisePortalActor actor);
}
