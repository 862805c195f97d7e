/*
 * Publishes a local campaign, addressed by Guid, to its ad platform. Callers can preview,
 * validate, publish or update it, and change status or daily budget. Every call except the preview
 * takes the acting user's id and name.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public interface IAdsPublishService
{
    // ================= Publish =================
    Task<AdsPublishPreviewItem> GetPublishPreviewAsync(Guid campaignId);

    Task<AdsPublishResult> ValidateCampaignAsync(Guid campaignId, int userId, string userName);
    Task<AdsPublishResult> PublishCampaignAsync(Guid campaignId, int userId, string userName);

    Task<AdsPublishResult> UpdateCampaignAsync(Guid campaignId, int userId, string userName);

    /// <summary>
    /// level chooses which kind of local entity the Guid id names.
    /// </summary>
    Task<AdsPublishResult> SetStatusAsync(AdsEntityLevel level, Guid id, AdsEntityStatus status, int userId, string userName);

    /// <summary>
    /// Bulk form over many campaign ids that returns one AdsBulkStatusResult and, unlike the single
    /// calls, accepts a cancellation token.
    /// </summary>
    Task<AdsBulkStatusResult> SetStatusManyAsync(List<Guid> campaignIds, AdsEntityStatus status,
        int userId, string userName, CancellationToken cancellationToken = default);
    Task<AdsPublishResult> SetBudgetAsync(Guid campaignId, decimal dailyBudget, int userId, string userName);
}
