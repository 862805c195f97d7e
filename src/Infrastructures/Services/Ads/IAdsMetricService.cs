/*
 * Syncs ad metrics for one account, or for all active accounts, over a DateOnly range. It reads
 * them back as summaries, an overview, time series, per-platform splits, top campaigns and a sync
 * status. The sync calls take the acting user's id and name plus an optional cancellation token;
 * the read calls take neither.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public interface IAdsMetricService
{
    Task<AdsMetricSyncResult> SyncMetricsAsync(int adsAccountId, DateOnly from, DateOnly to, AdsMetricLevel level, int userId, string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Summarises one entity chosen by level and Guid id, whereas GetAccountSummaryAsync picks the
    /// account by its int id.
    /// </summary>
    Task<AdsMetricSummaryItem> GetSummaryAsync(AdsMetricLevel level, Guid entityId, DateOnly from, DateOnly to);

    Task<AdsMetricSummaryItem> GetAccountSummaryAsync(int adsAccountId, DateOnly from, DateOnly to);

    Task<AdsMetricOverviewItem> GetOverviewAsync(AdsMetricFilter filter);

    /// <summary>
    /// Both filters are nullable, so status can be asked for across all platforms and accounts.
    /// </summary>
    Task<AdsMetricStatusItem> GetMetricsStatusAsync(AdsPlatform? platform, int? adsAccountId);

    Task<List<AdsMetricTimeSeriesItem>> GetTimeSeriesAsync(AdsMetricFilter filter, AdsMetricGroupBy groupBy);

    Task<List<AdsMetricPlatformItem>> GetByPlatformAsync(AdsMetricFilter filter);

    /// <summary>
    /// orderBy is a free string, and take sets how many campaigns the caller asks for.
    /// </summary>
    Task<List<AdsTopCampaignItem>> GetTopCampaignsAsync(AdsMetricFilter filter, string orderBy, int take);

    Task<AdsMetricSyncResult> SyncAllActiveAccountsAsync(DateOnly from, DateOnly to, int userId, string userName,
        CancellationToken cancellationToken = default);
}
