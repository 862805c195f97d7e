/*
 * Manages a campaign's ad schedules: syncing them from the platform, reading them as items or a
 * view, and reconciling drift. It also edits single entries and their bid modifiers, applies
 * templates, and previews or applies them back to the platform, per campaign or for lists of
 * campaigns. Every call except the two reads takes the acting user's id and name, and all accept
 * an optional cancellation token.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public interface IAdsScheduleService
{
    Task<AdsScheduleSyncResult> SyncFromPlatformAsync(Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default);

    Task<List<AdsScheduleItem>> GetByCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default);

    Task<AdsScheduleViewResult> GetViewByCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reconciles one campaign and reports an AdsScheduleDriftResult; ReconcileAllAsync covers
    /// every campaign it handles and returns a different result type.
    /// </summary>
    Task<AdsScheduleDriftResult> ReconcileCampaignAsync(Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default);

    Task<AdsScheduleReconcileResult> ReconcileAllAsync(int userId, string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create and update share one entry point driven by AdsScheduleModel; edits by id return a
    /// plain BaseResult.
    /// </summary>
    Task<BaseResult> CreateOrUpdateAsync(AdsScheduleModel model, int userId, string userName, CancellationToken cancellationToken = default);

    Task<BaseResult> DeleteAsync(Guid id, int userId, string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// bidModifier is nullable, so null is a valid argument here.
    /// </summary>
    Task<BaseResult> SetBidModifierAsync(Guid id, decimal? bidModifier, int userId, string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the same AdsScheduleApplyResult type as ApplyToPlatformAsync, so a preview and a
    /// real apply can be compared field by field.
    /// </summary>
    Task<AdsScheduleApplyResult> PreviewApplyAsync(Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default);

    Task<AdsScheduleApplyResult> ApplyToPlatformAsync(Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default);
    /// <summary>
    /// templateKey is a string naming the template; bidModifier is nullable here too.
    /// </summary>
    Task<BaseResult> ApplyTemplateAsync(Guid campaignId, string templateKey, decimal? bidModifier, int userId, string userName, CancellationToken cancellationToken = default);
    /// <summary>
    /// pushToPlatform and validateOnly are passed once and used for the whole list of campaigns,
    /// and the outcome is gathered into one AdsScheduleBulkResult.
    /// </summary>
    Task<AdsScheduleBulkResult> ApplyTemplateToManyAsync(List<Guid> campaignIds, string templateKey, decimal? bidModifier, bool pushToPlatform, bool validateOnly, int userId, string userName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Bulk form of SyncFromPlatformAsync over a list of campaign ids.
    /// </summary>
    Task<AdsScheduleBulkSyncResult> SyncFromPlatformManyAsync(List<Guid> campaignIds, int userId, string userName, CancellationToken cancellationToken = default);
}
