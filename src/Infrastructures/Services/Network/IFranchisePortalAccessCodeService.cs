/*
 * Manages portal access codes: listing, creation, locking or unlocking sections, extension,
 * revocation, history, price scope, and viewing events and chat. Apart from SearchAsync, which
 * filters by SmartTableParam, and CreateAsync, which takes a model, every member is addressed by a
 * code id. Every member also carries a FranchisePortalActor.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchisePortalAccessCodeService
{
    Task<SmartTableResult<FranchisePortalAccessCodeItem>> SearchAsync(SmartTableParam param,
        FranchisePortalActor actor);

    Task<FranchisePortalAccessCodeDetailItem> GetByIdAsync(int id, FranchisePortalActor actor);

    Task<FranchisePortalAccessCodeCreateResult> CreateAsync(FranchisePortalAccessCodeCreateModel model,
        FranchisePortalActor actor);

    /// <summary>
    /// Unlock and lock take an explicit collection of section ids; UnlockAllAsync needs only the
    /// code id.
    /// </summary>
    Task<FranchisePortalResult> UnlockAsync(int id, IReadOnlyCollection<int> sectionIds,
        FranchisePortalActor actor);

    Task<FranchisePortalResult> UnlockAllAsync(int id, FranchisePortalActor actor);

    Task<FranchisePortalResult> LockAsync(int id, IReadOnlyCollection<int> sectionIds, FranchisePortalActor actor);

    Task<FranchisePortalResult> ExtendAsync(int id, FranchisePortalActor actor);

    /// <summary>
    /// reason is nullable, so a revoke can carry no reason.
    /// </summary>
    Task<FranchisePortalResult> RevokeAsync(int id, string? reason, FranchisePortalActor actor);

    Task<List<FranchisePortalAccessHistoryItem>> GetHistoryAsync(int id, FranchisePortalActor actor);

    Task<FranchisePortalResult> SetPriceScopeAsync(int id, FranchisePortalPriceScopeModel model,
        FranchisePortalActor actor);

    /// <summary>
    /// Events and chat are paged with a separate pageIndex and pageSize.
    /// </summary>
    Task<FranchisePortalEventsItem> GetEventsAsync(int id, int pageIndex, int pageSize,
        FranchisePortalActor actor);

    Task<FranchisePortalChatTranscriptItem> GetChatAsync(int id, int pageIndex, int pageSize,
        FranchisePortalActor actor);
}
