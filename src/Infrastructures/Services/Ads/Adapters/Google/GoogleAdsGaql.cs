/*
 * Holds Google Ads Query Language text for accounts, campaigns, ad groups, ads, schedules,
 * keywords and daily metrics, plus helpers that narrow or complete it. The filter helpers splice
 * an extra id condition after a known WHERE line by plain text replacement, so each works only
 * with the constant whose WHERE line it names. The metric queries carry {0} and {1} placeholders
 * that WithDateRange fills through string.Format. Such a query has to pass through WithDateRange
 * before it is sent, or the braces stay in the text. Every raw literal opens with an empty line,
 * so each query begins with a line break; indentation up to the closing quotes is stripped.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters.Google;

public static class GoogleAdsGaql
{
    /// <summary>
    /// Reads the account's own descriptive fields; LIMIT 1 keeps the result to a single row.
    /// </summary>
    public const string Customer = """

        SELECT
            customer.id,
            customer.descriptive_name,
            customer.currency_code,
            customer.time_zone,
            customer.manager,
            customer.test_account,
            customer.status
        FROM customer
        LIMIT 1
        """;

    /// <summary>
    /// Lists client accounts under the queried customer with their level; hidden links are left
    /// out.
    /// </summary>
    public const string CustomerClients = """

        SELECT
            customer_client.client_customer,
            customer_client.id,
            customer_client.descriptive_name,
            customer_client.currency_code,
            customer_client.time_zone,
            customer_client.manager,
            customer_client.test_account,
            customer_client.status,
            customer_client.level
        FROM customer_client
        WHERE customer_client.hidden = FALSE
        """;

    /// <summary>
    /// Removed campaigns are excluded. Budget fields come from the linked campaign_budget, and
    /// currency_code rides along on each row so micros amounts can be read in the right currency.
    /// </summary>
    public const string Campaigns = """

        SELECT
            campaign.id,
            campaign.name,
            campaign.status,
            campaign.advertising_channel_type,
            campaign.advertising_channel_sub_type,
            campaign.bidding_strategy_type,
            campaign.start_date_time,
            campaign.end_date_time,
            campaign.campaign_budget,
            campaign_budget.id,
            campaign_budget.amount_micros,
            campaign_budget.period,
            campaign_budget.explicitly_shared,
            customer.currency_code
        FROM campaign
        WHERE campaign.status != 'REMOVED'
        ORDER BY campaign.id
        """;

    /// <summary>
    /// AdGroupsByCampaignFilter searches for this exact WHERE line. Changing its wording or spacing
    /// makes that filter return the query unchanged, unfiltered.
    /// </summary>
    public const string AdGroups = """

        SELECT
            ad_group.id,
            ad_group.name,
            ad_group.status,
            ad_group.type,
            ad_group.cpc_bid_micros,
            ad_group.campaign,
            campaign.id,
            customer.currency_code
        FROM ad_group
        WHERE ad_group.status != 'REMOVED'
        ORDER BY ad_group.id
        """;

    /// <summary>
    /// AdSchedulesByCampaignFilter matches the first WHERE condition verbatim, so the campaign
    /// condition lands between it and the status check.
    /// </summary>
    public const string CampaignAdSchedules = """

        SELECT
            campaign_criterion.criterion_id,
            campaign_criterion.type,
            campaign_criterion.status,
            campaign_criterion.bid_modifier,
            campaign_criterion.ad_schedule.day_of_week,
            campaign_criterion.ad_schedule.start_hour,
            campaign_criterion.ad_schedule.start_minute,
            campaign_criterion.ad_schedule.end_hour,
            campaign_criterion.ad_schedule.end_minute,
            campaign.id
        FROM campaign_criterion
        WHERE campaign_criterion.type = 'AD_SCHEDULE'
            AND campaign_criterion.status != 'REMOVED'
        ORDER BY campaign.id
        """;

    /// <summary>
    /// {0} and {1} are the start and end dates that WithDateRange fills. Because it uses
    /// string.Format, any other brace added to this text would need doubling.
    /// </summary>
    public const string CampaignMetrics = """

        SELECT
            campaign.id,
            segments.date,
            metrics.impressions,
            metrics.clicks,
            metrics.cost_micros,
            metrics.conversions,
            metrics.conversions_value,
            metrics.ctr,
            metrics.average_cpc,
            metrics.video_trueview_views,
            customer.currency_code
        FROM campaign
        WHERE segments.date BETWEEN '{0}' AND '{1}'
        ORDER BY segments.date
        """;

    /// <summary>
    /// Same placeholders and metrics as the campaign query, keyed by ad group and campaign. Rows
    /// are ordered by date only.
    /// </summary>
    public const string AdGroupMetrics = """

        SELECT
            ad_group.id,
            campaign.id,
            segments.date,
            metrics.impressions,
            metrics.clicks,
            metrics.cost_micros,
            metrics.conversions,
            metrics.conversions_value,
            metrics.ctr,
            metrics.average_cpc,
            metrics.video_trueview_views,
            customer.currency_code
        FROM ad_group
        WHERE segments.date BETWEEN '{0}' AND '{1}'
        ORDER BY segments.date
        """;

    /// <summary>
    /// Per-ad daily metrics from ad_group_ad. Unlike AdGroupAds, removed ads are not filtered here.
    /// </summary>
    public const string AdMetrics = """

        SELECT
            ad_group_ad.ad.id,
            ad_group.id,
            campaign.id,
            segments.date,
            metrics.impressions,
            metrics.clicks,
            metrics.cost_micros,
            metrics.conversions,
            metrics.conversions_value,
            metrics.ctr,
            metrics.average_cpc,
            metrics.video_trueview_views,
            customer.currency_code
        FROM ad_group_ad
        WHERE segments.date BETWEEN '{0}' AND '{1}'
        ORDER BY segments.date
        """;

    /// <summary>
    /// Both AdGroupAdsByCampaignFilter and AdGroupAdsByGroupFilter anchor on this WHERE line, so it
    /// must stay word for word.
    /// </summary>
    public const string AdGroupAds = """

        SELECT
            ad_group_ad.ad.id,
            ad_group_ad.ad.name,
            ad_group_ad.ad.type,
            ad_group_ad.ad.final_urls,
            ad_group_ad.ad.responsive_search_ad.headlines,
            ad_group_ad.status,
            ad_group_ad.policy_summary.approval_status,
            ad_group_ad.policy_summary.review_status,
            ad_group.id,
            campaign.id
        FROM ad_group_ad
        WHERE ad_group_ad.status != 'REMOVED'
        ORDER BY ad_group.id
        """;

    /// <summary>
    /// Both keyword filters anchor on the type condition. Negative keywords are included and told
    /// apart by ad_group_criterion.negative.
    /// </summary>
    public const string AdGroupKeywords = """

        SELECT
            ad_group_criterion.criterion_id,
            ad_group_criterion.keyword.text,
            ad_group_criterion.keyword.match_type,
            ad_group_criterion.negative,
            ad_group_criterion.status,
            ad_group_criterion.cpc_bid_micros,
            ad_group_criterion.approval_status,
            ad_group_criterion.quality_info.quality_score,
            ad_group.id,
            campaign.id,
            customer.currency_code
        FROM ad_group_criterion
        WHERE ad_group_criterion.type = 'KEYWORD'
            AND ad_group_criterion.status != 'REMOVED'
        ORDER BY ad_group.id
        """;

    /// <summary>
    /// CampaignKeywordsByCampaignFilter anchors on the type condition here.
    /// </summary>
    public const string CampaignNegativeKeywords = """

        SELECT
            campaign_criterion.criterion_id,
            campaign_criterion.keyword.text,
            campaign_criterion.keyword.match_type,
            campaign_criterion.negative,
            campaign_criterion.status,
            campaign.id
        FROM campaign_criterion
        WHERE campaign_criterion.type = 'KEYWORD'
            AND campaign_criterion.status != 'REMOVED'
        ORDER BY campaign.id
        """;

    /// <summary>
    /// keyword_view supplies per-keyword daily rows. Unlike the other metric queries, it selects no
    /// video view count.
    /// </summary>
    public const string KeywordMetrics = """

        SELECT
            ad_group_criterion.criterion_id,
            ad_group.id,
            campaign.id,
            segments.date,
            metrics.impressions,
            metrics.clicks,
            metrics.cost_micros,
            metrics.conversions,
            metrics.conversions_value,
            metrics.ctr,
            metrics.average_cpc,
            customer.currency_code
        FROM keyword_view
        WHERE segments.date BETWEEN '{0}' AND '{1}'
        ORDER BY segments.date
        """;

    /// <summary>
    /// Inserts a campaign id check after the status condition, e.g. "123" gives "... != 'REMOVED'
    /// AND campaign.id = 123". With no match the query is returned unchanged.
    /// </summary>
    public static string AdGroupsByCampaignFilter(string query, string externalCampaignId)
        => query.Replace("WHERE ad_group.status != 'REMOVED'",
            $"WHERE ad_group.status != 'REMOVED' AND campaign.id = {NumericId(externalCampaignId)}");

    public static string AdSchedulesByCampaignFilter(string query, string externalCampaignId)
        => query.Replace("WHERE campaign_criterion.type = 'AD_SCHEDULE'",
            $"WHERE campaign_criterion.type = 'AD_SCHEDULE' AND campaign.id = {NumericId(externalCampaignId)}");

    public static string AdGroupAdsByCampaignFilter(string query, string externalCampaignId)
        => query.Replace("WHERE ad_group_ad.status != 'REMOVED'",
            $"WHERE ad_group_ad.status != 'REMOVED' AND campaign.id = {NumericId(externalCampaignId)}");

    /// <summary>
    /// Same splice as the campaign variant, but on ad_group.id, for reading one ad group's ads.
    /// </summary>
    public static string AdGroupAdsByGroupFilter(string query, string externalGroupId)
        => query.Replace("WHERE ad_group_ad.status != 'REMOVED'",
            $"WHERE ad_group_ad.status != 'REMOVED' AND ad_group.id = {NumericId(externalGroupId)}");

    public static string AdGroupKeywordsByCampaignFilter(string query, string externalCampaignId)
        => query.Replace("WHERE ad_group_criterion.type = 'KEYWORD'",
            $"WHERE ad_group_criterion.type = 'KEYWORD' AND campaign.id = {NumericId(externalCampaignId)}");

    /// <summary>
    /// Narrows keyword rows to a single ad group through the same type-condition anchor.
    /// </summary>
    public static string AdGroupKeywordsByGroupFilter(string query, string externalGroupId)
        => query.Replace("WHERE ad_group_criterion.type = 'KEYWORD'",
            $"WHERE ad_group_criterion.type = 'KEYWORD' AND ad_group.id = {NumericId(externalGroupId)}");

    public static string CampaignKeywordsByCampaignFilter(string query, string externalCampaignId)
        => query.Replace("WHERE campaign_criterion.type = 'KEYWORD'",
            $"WHERE campaign_criterion.type = 'KEYWORD' AND campaign.id = {NumericId(externalCampaignId)}");

    /// <summary>
    /// Both ends are written as yyyy-MM-dd. A query without placeholders comes back unchanged, but
    /// one with stray single braces throws FormatException.
    /// </summary>
    public static string WithDateRange(string query, DateOnly from, DateOnly to)
        => string.Format(query, from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));

    /// <summary>
    /// Keeps digits only, so "id-42" gives "42". Null is treated as empty, and the id is placed
    /// unquoted as a number.
    /// </summary>
    private static string NumericId(string? id)
        => new string((id ?? string.Empty).Where(char.IsDigit).ToArray());
}
