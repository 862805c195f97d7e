/*
 * Declares editing of a portal section's product blocks: load them for a user, save a draft,
 * publish it, and issue a preview token, with writes attributed to a FranchisePortalActor.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

public interface IFranchisePortalSectionContentService
{
    /// <summary>
    /// The result is nullable, so callers must handle a null item.
    /// </summary>
    Task<FranchisePortalSectionBlocksItem?> GetBlocksAsync(int sectionId, int userId);

    /// <summary>
    /// Save and publish both carry expectedDraftVersion, so the caller must keep the version string
    /// from its last load or save.
    /// </summary>
    Task<FranchisePortalDraftResult> SaveBlocksAsync(
        int sectionId,
        IReadOnlyList<ProductBlockModel> blocks,
        string expectedDraftVersion,
        FranchisePortalActor actor);

    Task<FranchisePortalDraftResult> PublishAsync(
        int sectionId,
        string expectedDraftVersion,
        FranchisePortalActor actor);

    Task<FranchisePortalPreviewResult> IssuePreviewTokenAsync(
        int sectionId,
        FranchisePortalActor actor);
}
