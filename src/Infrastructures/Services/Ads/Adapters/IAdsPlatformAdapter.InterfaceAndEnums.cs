/*
 * Defines the contract each ad platform adapter fulfils. It covers an authorization-code sign-in
 * (build a URL, exchange the code, refresh the token) and reads of accounts, campaigns, groups,
 * schedules, ads, keywords and metrics. It also covers writes to campaigns, statuses, budgets,
 * schedules, keywords and group bids. Every call takes the AdsConnection it works through, and
 * most reads and writes are scoped by a platform-side external account id. Two enums report
 * whether a platform honours group bids and schedule bid modifiers.
 */
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;

/// <summary>
/// Three-way answer on group-level bids; Unknown is 0, so an unset or default value of this enum
/// reads as Unknown rather than Applied or Ignored.
/// </summary>
public enum AdsGroupBidSupport
{
    Unknown = 0,
    Applied = 1,
    Ignored = 2
}

/// <summary>
/// Same three-way answer for schedule bid modifiers, again with Unknown as the zero default.
/// </summary>
public enum AdsScheduleBidModifierSupport
{
    Unknown = 0,
    Applied = 1,
    Ignored = 2
}

public interface IAdsPlatformAdapter
{
    AdsPlatform Platform { get; }

    AdsPlatformCapabilities GetCapabilities();

    /// <summary>
    /// The code obtained after the user follows this URL is the one ExchangeCodeAsync takes.
    /// </summary>
    string BuildAuthorizationUrl(AdsConnection connection, AdsAuthRequest request);

    /// <summary>
    /// redirectUri defaults to null, so callers may pass only the code; the outcome comes back as
    /// an AdsAuthResult, the same type RefreshTokenAsync returns.
    /// </summary>
    Task<AdsAuthResult> ExchangeCodeAsync(AdsConnection connection, string code, string? redirectUri = null,
        CancellationToken cancellationToken = default);

    /// <summary>Refresh the access token using the stored refresh token.</summary>
    Task<AdsAuthResult> RefreshTokenAsync(AdsConnection connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports the outcome as an AdsProbeResult rather than fetching any entity list.
    /// </summary>
    Task<AdsProbeResult> TestConnectionAsync(AdsConnection connection, CancellationToken cancellationToken = default);

    /// <summary>Read accessible accounts from the ad platform.</summary>
    Task<AdsAccountFetchResult> FetchAccountsAsync(AdsConnection connection, CancellationToken cancellationToken = default);

    /// <summary>Read campaign metadata for one externalAccountId.</summary>
    Task<List<AdsCampaignDto>> FetchCampaignsAsync(AdsConnection connection, string externalAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// externalCampaignId defaults to null, so a caller may pass only the account id.
    /// </summary>
    Task<List<AdsGroupDto>> FetchAdGroupsAsync(AdsConnection connection, string externalAccountId, string? externalCampaignId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Schedules take the same optional campaign id as groups, defaulting to null.
    /// </summary>
    Task<List<AdsScheduleDto>> FetchSchedulesAsync(AdsConnection connection, string externalAccountId, string? externalCampaignId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both the campaign and group ids are optional and default to null, so either, both or neither
    /// may be given.
    /// </summary>
    Task<List<AdsAdDto>> FetchAdsAsync(AdsConnection connection, string externalAccountId, string? externalCampaignId = null, string? externalGroupId = null,
        CancellationToken cancellationToken = default);

    Task<List<AdsKeywordDto>> FetchKeywordsAsync(AdsConnection connection, string externalAccountId, string? externalCampaignId = null, string? externalGroupId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// from and to bound the DateOnly range, and level chooses the AdsMetricLevel the metrics are
    /// read at.
    /// </summary>
    Task<List<AdsMetricDto>> FetchMetricsAsync(AdsConnection connection, string externalAccountId, DateOnly from, DateOnly to, AdsMetricLevel level,
        CancellationToken cancellationToken = default);

    Task<AdsMutateResult> PublishCampaignAsync(AdsConnection connection, AdsCampaignPublishRequest request, CancellationToken cancellationToken = default);

    Task<AdsMutateResult> UpdateCampaignAsync(AdsConnection connection, AdsCampaignUpdateRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same AdsCampaignPublishRequest as PublishCampaignAsync, so one request object can
    /// be validated first and then published.
    /// </summary>
    Task<AdsMutateResult> ValidateCampaignAsync(AdsConnection connection, AdsCampaignPublishRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// level says which kind of entity externalId names; externalParentId defaults to null and can
    /// be left out.
    /// </summary>
    Task<AdsMutateResult> ChangeStatusAsync(AdsConnection connection, string externalAccountId,
        AdsEntityLevel level, string externalId, AdsEntityStatus status,
        string? externalParentId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Addresses the budget by its own external id, not by campaign, and sets it as a decimal daily
    /// amount.
    /// </summary>
    Task<AdsMutateResult> ChangeBudgetAsync(AdsConnection connection, string externalAccountId,
        string externalBudgetId, decimal dailyBudget, CancellationToken cancellationToken = default);
    /// <summary>
    /// validateOnly defaults to false, so a plain call is a real write; true asks for a
    /// validation-only run.
    /// </summary>
    Task<AdsMutateResult> ApplySchedulesAsync(AdsConnection connection, AdsScheduleApplyRequest request,
        bool validateOnly = false, CancellationToken cancellationToken = default);
    Task<AdsMutateResult> ApplyKeywordsAsync(AdsConnection connection, AdsKeywordApplyRequest request,
        bool validateOnly = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Group bids follow the same validateOnly pattern; AdsGroupBidSupport is the enum for whether
    /// a platform applies or ignores them.
    /// </summary>
    Task<AdsMutateResult> UpdateGroupBidsAsync(AdsConnection connection, AdsGroupBidApplyRequest request,
        bool validateOnly = false, CancellationToken cancellationToken = default);
}
