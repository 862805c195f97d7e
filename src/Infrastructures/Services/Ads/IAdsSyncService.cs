/*
 * Pulls campaigns, ad groups and ads from the ad platform for one account by its int id, and
 * SyncAccountAsync covers the account as a whole. The group and ad syncs take an optional campaign
 * Guid, and every call records the acting user and returns an AdsSyncResult.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public interface IAdsSyncService
{
    Task<AdsSyncResult> SyncCampaignsAsync(int adsAccountId, int userId, string userName, CancellationToken cancellationToken = default);
    Task<AdsSyncResult> SyncAdGroupsAsync(int adsAccountId, Guid? adsCampaignId, int userId, string userName, CancellationToken cancellationToken = default);
    Task<AdsSyncResult> SyncAdsAsync(int adsAccountId, Guid? adsCampaignId, int userId, string userName, CancellationToken cancellationToken = default);
    Task<AdsSyncResult> SyncAccountAsync(int adsAccountId, int userId, string userName, CancellationToken cancellationToken = default);
}
