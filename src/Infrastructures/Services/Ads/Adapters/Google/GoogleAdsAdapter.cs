using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Google.Ads.Gax.Util;
using Google.Ads.GoogleAds.Lib;
using Google.Ads.GoogleAds.V25.Common;
using Google.Ads.GoogleAds.V25.Enums;
using Google.Ads.GoogleAds.V25.Errors;
using Google.Ads.GoogleAds.V25.Resources;
using Google.Ads.GoogleAds.V25.Services;
using Google.Protobuf.WellKnownTypes;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters.Google
{
    /// <summary>
    /// Adapter Google Ads. Gọi thẳng Google Ads API v25 qua SDK C#
    /// `Google.Ads.GoogleAds`; chi phí là dữ liệu thật, lấy từ API.
    ///
    /// Xác thực OAuth 2.0: FE gọi `BuildAuthorizationUrl` → Google trả code về Redirect URI →
    /// BE gọi `ExchangeCodeAsync` để lấy refresh token. Refresh token chỉ đi qua POST body
    /// (`https://developers.google.com/identity/protocols/oauth2/web-server`).
    ///
    /// Toàn bộ đồng bộ dùng Google Ads Query Language (GAQL) trên `GoogleAdsService`.
    /// </summary>
    public class GoogleAdsAdapter : IAdsPlatformAdapter
    {
        /// <summary>
        /// Phạm vi OAuth Google Ads API
        /// (`https://developers.google.com/google-ads/api/docs/oauth/overview`).
        /// </summary>
        private const string AdwordsScope = "https://www.googleapis.com/auth/adwords";
        /// <summary>
        /// Consent page that BuildAuthorizationUrl sends the browser to; only the query string
        /// appended there differs between connections.
        /// </summary>
        private const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        /// <summary>
        /// Token endpoint shared by the authorization_code grant in ExchangeCodeAsync and the
        /// refresh_token grant in RefreshTokenAsync; both post a form to it through
        /// PostTokenRequestAsync.
        /// </summary>
        private const string TokenEndpoint = "https://oauth2.googleapis.com/token";
        /// <summary>
        /// Total attempts, the first one included, that ExecuteWithRetryAsync makes for a transient
        /// failure. With 3 the waits are 2 s after the first failure and 4 s after the second, and
        /// a third failure is wrapped and thrown instead of retried.
        /// </summary>
        private const int MaxRetryAttempts = 3;

        /// <summary>
        /// Reads identity, currency, time zone, manager flag and status of the customer the request
        /// is addressed to. FetchAccountsAsync runs it once per accessible customer id and uses
        /// only the first row, so LIMIT 1 keeps the answer to that row; a manager flag of true is
        /// what starts the child-account listing.
        /// </summary>
        private const string AccountContextGaql = @"
SELECT
    customer.id,
    customer.descriptive_name,
    customer.currency_code,
    customer.time_zone,
    customer.manager,
    customer.test_account,
    customer.status
FROM customer
LIMIT 1";

        /// <summary>
        /// Run with a manager's own id by AppendClientAccountsAsync to list the accounts in its
        /// hierarchy, filtered on customer_client.hidden = FALSE. The rows include the manager
        /// itself at level 0, which is skipped there; level is selected so that row can be told
        /// apart.
        /// </summary>
        private const string ClientCustomerGaql = @"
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
WHERE customer_client.hidden = FALSE";

        /// <summary>
        /// Campaigns joined with their budget and the account currency, so FetchCampaignsAsync
        /// fills budget id, amount and period from the same row. Removed campaigns are filtered out
        /// by the query and rows come back sorted by campaign id.
        /// </summary>
        private const string CampaignGaql = @"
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
ORDER BY campaign.id";

        /// <summary>
        /// Base ad-group query. FetchAdGroupsAsync sends it as is for a whole account or hands it
        /// to GoogleAdsGaql.AdGroupsByCampaignFilter to narrow it to one campaign; campaign.id
        /// supplies the parent id and cpc_bid_micros the group's default bid.
        /// </summary>
        private const string AdGroupGaql = @"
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
ORDER BY ad_group.id";

        /// <summary>
        /// Only AD_SCHEDULE campaign criteria that are not removed, with day, start and end hour
        /// and minute, and bid modifier; FetchSchedulesAsync turns each row into one time window of
        /// a campaign.
        /// </summary>
        private const string AdScheduleGaql = @"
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
ORDER BY campaign.id";

        /// <summary>
        /// Ads with their group and campaign ids, final URLs, policy approval and review state, and
        /// responsive search ad headlines. The headlines feed BuildAdDisplayName when an ad has no
        /// name of its own; FetchAdsAsync narrows the query by group or by campaign.
        /// </summary>
        private const string AdGroupAdGaql = @"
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
ORDER BY ad_group.id";

        /// <summary>
        /// Keyword criteria of ad groups, positive and negative, with bid, approval status, quality
        /// score and account currency; MapAdGroupKeywords turns each row into a group-level
        /// keyword.
        /// </summary>
        private const string AdGroupKeywordGaql = @"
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
ORDER BY ad_group.id";

        /// <summary>
        /// Keyword criteria set on campaigns, selected whether negative or not; MapCampaignKeywords
        /// keeps only the negative ones, the only kind read back as campaign-level keywords.
        /// </summary>
        private const string CampaignKeywordGaql = @"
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
ORDER BY campaign.id";

        /// <summary>
        /// Builds a GoogleAdsClient from a connection and checks its credentials; each method here
        /// asks it for a fresh client instead of keeping one in a field.
        /// </summary>
        private readonly IGoogleAdsClientFactory _clientFactory;
        /// <summary>
        /// Used only for the OAuth token endpoint, which is called over plain HTTP instead of
        /// through the Ads library.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Failures that are turned into results are still logged here with the connection or
        /// customer id, so the underlying exception is not lost.
        /// </summary>
        private readonly ILogger<GoogleAdsAdapter> _logger;

        /// <summary>
        /// Identifies the platform this adapter serves; GetCapabilities reports the same value in
        /// its Platform field.
        /// </summary>
        public AdsPlatform Platform => AdsPlatform.GoogleAds;

        /// <summary>
        /// Only stores the three dependencies; no call is made here, so a connection with wrong
        /// credentials fails only when one of the methods runs.
        /// </summary>
        public GoogleAdsAdapter(
            IGoogleAdsClientFactory clientFactory,
            IHttpClientFactory httpClientFactory,
            ILogger<GoogleAdsAdapter> logger)
        {
            _clientFactory = clientFactory;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Builds a new capability description on each call. The flags describe what the methods
        /// below implement: reads at campaign, group, ad and keyword level, search campaigns with
        /// daily budgets, and edits of status, budget, bids, schedules and keywords, each batch
        /// write able to run validate-only.
        /// </summary>
        public AdsPlatformCapabilities GetCapabilities() => new()
        {
            Platform = AdsPlatform.GoogleAds,
            DisplayName = "Google Ads",
            ApiVersion = "v25",
            IsImplemented = true,
            // Đồng bộ READ: đủ các cấp — tài khoản, chiến dịch, nhóm quảng cáo,
            // quảng cáo, từ khoá và số liệu thật cho từng cấp.
            CanFetchAccounts = true,
            CanFetchCampaigns = true,
            CanFetchGroups = true,
            CanFetchMetrics = true,
            CanFetchSchedules = true,
            CanFetchAds = true,
            CanFetchKeywords = true,
            SupportedMetricLevels = [AdsMetricLevel.Campaign, AdsMetricLevel.Group, AdsMetricLevel.Ad, AdsMetricLevel.Keyword],
            // WRITE: tạo, cập nhật chiến dịch, đổi trạng thái và ngân sách.
            CanPublishCampaign = true,
            CanUpdateCampaign = true,
            CanChangeStatus = true,
            CanChangeBudget = true,
            // Áp/xoá lịch quảng cáo qua campaign_criterion.ad_schedule.
            CanEditSchedules = true,
            // Từ khoá thường ở cấp nhóm quảng cáo, phủ định ở cả cấp nhóm và cấp chiến dịch.
            CanEditKeywords = true,
            SupportsNegativeKeywords = true,
            SupportsCampaignLevelNegativeKeywords = true,
            // Chiến lược giá thầu có dùng hệ số điều chỉnh theo lịch, và các chiến lược bỏ qua hệ số này.
            ScheduleBidModifierStrategies = ["MANUAL_CPC", "MANUAL_CPM", "MANUAL_CPV", "PERCENT_CPC", "TARGET_SPEND"],
            ScheduleBidModifierIgnoredStrategies =
            [
                "TARGET_CPA", "TARGET_ROAS", "MAXIMIZE_CONVERSIONS", "MAXIMIZE_CONVERSION_VALUE",
                "TARGET_IMPRESSION_SHARE", "TARGET_CPM", "COMMISSION"
            ],
            // Đổi giá thầu nhóm quảng cáo và từ khoá.
            CanEditGroupBid = true,
            CanEditKeywordBid = true,
            GroupBidStrategies =
            [
                "MANUAL_CPC", "MANUAL_CPM", "MANUAL_CPV", "PERCENT_CPC"
            ],
            GroupBidIgnoredStrategies =
            [
                "TARGET_SPEND", "TARGET_CPA", "TARGET_ROAS", "MAXIMIZE_CONVERSIONS",
                "MAXIMIZE_CONVERSION_VALUE", "TARGET_IMPRESSION_SHARE", "TARGET_CPM", "COMMISSION"
            ],
            // Kiểm tra thử (validate-only) — `MutateGoogleAdsRequest.validate_only = true`.
            SupportsValidateOnly = true,
            SupportedObjectives = [AdsObjective.Sales, AdsObjective.Traffic],
            SupportedBudgetTypes = [AdsBudgetType.Daily],
            HasAdGroupLevel = true,
            SupportsKeywordTargeting = true,
            SupportsLocationTargeting = true,
            SupportsLanguageTargeting = true,
            // Giới hạn kiểm tra sơ bộ ở tầng ứng dụng (30/90 ký tự mỗi headline/
            // description là hạn của responsive search ad). Google tự kiểm tra
            // sâu hơn — đây chỉ là lưới an toàn.
            CreativeLimits = new AdsCreativeLimits
            {
                MinHeadlines = 3,
                MaxHeadlines = 15,
                MaxHeadlineLength = 30,
                MinDescriptions = 2,
                MaxDescriptions = 4,
                MaxDescriptionLength = 90,
                MaxPathLength = 15,
                SupportsDisplayPath = true,
                RequiresFinalUrl = true,
                RequiresImage = false,
                MaxKeywordsPerGroup = 20000
            },
            RequiresOAuth = true,
            RequiresDeveloperToken = true,
            CredentialFields =
            [
                new AdsCredentialField
                {
                    // These Key strings are the field names used elsewhere for connection
                    // settings: GuessMissingFieldsFromError returns DeveloperToken and
                    // LoginCustomerId with the same spelling. RefreshToken is not a form field
                    // because it comes from the OAuth exchange.
                    Key = "ClientId",
                    Label = "OAuth Client ID",
                    Type = "text",
                    Required = true,
                    Placeholder = "xxxxx.apps.googleusercontent.com",
                    HelpText = "Lấy ở Google Cloud Console → APIs & Services → Credentials → OAuth 2.0 Client IDs (loại Web application)."
                },
                new AdsCredentialField
                {
                    Key = "ClientSecret",
                    Label = "OAuth Client Secret",
                    Type = "password",
                    Required = true,
                    IsSecret = true,
                    HelpText = "Cùng chỗ với Client ID. Sau khi lưu, hệ thống chỉ hiển thị dạng đã che."
                },
                new AdsCredentialField
                {
                    Key = "DeveloperToken",
                    Label = "Developer Token",
                    Type = "password",
                    Required = true,
                    IsSecret = true,
                    Placeholder = "22 ký tự",
                    HelpText = "Lấy trong tài khoản quản lý (MCC) → Tools → API Center. Token mức Test chỉ gọi được vào tài khoản test."
                },
                new AdsCredentialField
                {
                    Key = "LoginCustomerId",
                    Label = "ID tài khoản quản lý (MCC)",
                    Type = "text",
                    Required = false,
                    Placeholder = "1234567890",
                    HelpText = "Nhập không dấu gạch ngang. Bỏ trống nếu gọi trực tiếp vào một tài khoản quảng cáo, không qua MCC."
                },
                new AdsCredentialField
                {
                    Key = "RedirectUri",
                    Label = "Redirect URI",
                    Type = "url",
                    Required = true,
                    Placeholder = "https://.../api/ads/connection/oauth-callback",
                    HelpText = "Phải trùng tuyệt đối với Authorized redirect URI đã khai trong Google Cloud Console."
                },
                new AdsCredentialField
                {
                    Key = "ApiVersion",
                    Label = "Phiên bản API",
                    Type = "select",
                    Required = false,
                    DefaultValue = "v25",
                    Options =
                    [
                        new AdsCredentialFieldOption { Value = "v25", Label = "v25" }
                    ],
                    HelpText = "Để mặc định v25. Chỉ đổi khi Google thông báo sunset phiên bản."
                }
            ],
            Notes = "Cần đăng ký tài khoản quản lý (MCC) và xin developer token trước. Chiến dịch tìm kiếm dùng ngân sách theo ngày; chi phí Google trả về theo micros, adapter đã tự chia 1.000.000 nên dữ liệu ra ngoài luôn là tiền thật của tài khoản."
        };

        /// <inheritdoc />
        public string BuildAuthorizationUrl(Lada.Framework.Data.Domains.Ads.AdsConnection connection, AdsAuthRequest request)
        {
            // Checked first because the URL is useless without client_id. This method throws for
            // missing settings, while ExchangeCodeAsync returns a failed result instead.
            if (string.IsNullOrWhiteSpace(connection.ClientId))
                throw new InvalidOperationException("Chưa cấu hình OAuth Client ID cho kết nối này.");
            // Ưu tiên redirectUri do FE truyền lên — đường dẫn callback phải trùng
            // tuyệt đối với giá trị đã đăng ký trong Google Cloud Console.
            var redirectUri = request.RedirectUri ?? connection.RedirectUri;
            // The request's redirect URI wins over the stored one. Whichever is used has to be
            // sent again unchanged to ExchangeCodeAsync, because OAuth 2.0 requires the code
            // exchange to repeat the exact redirect_uri of the authorization request.
            if (string.IsNullOrWhiteSpace(redirectUri))
                throw new InvalidOperationException("Chưa cấu hình Redirect URI cho kết nối này.");

            // `access_type=offline` + `prompt=consent`: để Google trả về refresh token.
            var query = new Dictionary<string, string>
            {
                ["client_id"] = connection.ClientId!,
                ["redirect_uri"] = redirectUri,
                ["response_type"] = "code",
                ["scope"] = AdwordsScope,
                ["access_type"] = "offline",
                ["prompt"] = "consent",
                ["include_granted_scopes"] = "true",
                ["state"] = request.State
            };
            // Keys and values are percent-escaped with Uri.EscapeDataString, so a value such as
            // "a:b/c" is sent as "a%3Ab%2Fc" and stays one parameter; pairs are joined with "&" in
            // dictionary order.
            var queryString = string.Join("&",
                query.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));
            // Google echoes the state value back on the redirect, as OAuth 2.0 specifies, so the
            // callback can tie the returned code to the request that started it.
            return $"{AuthorizationEndpoint}?{queryString}";
        }

        /// <inheritdoc />
        public async Task<AdsAuthResult> ExchangeCodeAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            string code,
            string? redirectUri = null,
            CancellationToken cancellationToken = default)
        {
            // Same precedence as BuildAuthorizationUrl: the argument first, then the connection's
            // stored value; a blank result fails without any HTTP call.
            var effectiveRedirectUri = redirectUri ?? connection.RedirectUri;
            if (string.IsNullOrWhiteSpace(effectiveRedirectUri))
                return new AdsAuthResult { Success = false, ErrorMessage = "Chưa cấu hình Redirect URI nên không đổi được mã cấp quyền." };

            // Form of the authorization_code grant. A missing client id or secret is sent as an
            // empty string, so the rejection comes back from Google and is translated by
            // TranslateOAuthError rather than failing locally.
            var form = new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = connection.ClientId ?? string.Empty,
                ["client_secret"] = connection.ClientSecret ?? string.Empty,
                ["redirect_uri"] = effectiveRedirectUri,
                ["grant_type"] = "authorization_code"
            };
            // On success the result carries the refresh token that later RefreshTokenAsync calls
            // send back to this endpoint.
            return await PostTokenRequestAsync(connection, form, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<AdsAuthResult> RefreshTokenAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            CancellationToken cancellationToken = default)
        {
            // Without a stored refresh token nothing is sent; the message asks the user to run the
            // authorization again.
            if (string.IsNullOrWhiteSpace(connection.RefreshToken))
                return new AdsAuthResult
                {
                    Success = false,
                    ErrorMessage = "Kết nối chưa có refresh token — cần bấm \"Cấp quyền\" để xác thực lại."
                };

            // refresh_token grant: unlike the code exchange it carries no redirect_uri.
            var form = new Dictionary<string, string>
            {
                ["refresh_token"] = connection.RefreshToken,
                ["client_id"] = connection.ClientId ?? string.Empty,
                ["client_secret"] = connection.ClientSecret ?? string.Empty,
                ["grant_type"] = "refresh_token"
            };
            return await PostTokenRequestAsync(connection, form, cancellationToken);
        }

        /// <summary>
        /// Posts a form to the token endpoint and turns the JSON reply into an AdsAuthResult. Any
        /// exception, whether a network error, cancellation or a body that is not JSON, is logged
        /// and returned as a failed result, so neither public caller ever sees it thrown.
        /// </summary>
        private async Task<AdsAuthResult> PostTokenRequestAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            Dictionary<string, string> form,
            CancellationToken cancellationToken)
        {
            try
            {
                // The client comes from IHttpClientFactory and is not disposed here; the factory
                // manages the underlying handlers.
                var client = _httpClientFactory.CreateClient();
                // Endpoint token của Google yêu cầu `application/x-www-form-urlencoded`.
                using var content = new FormUrlEncodedContent(form);
                // Reassigns the content type to exactly application/x-www-form-urlencoded, the
                // form encoding the token endpoint expects.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                using var response = await client.PostAsync(TokenEndpoint, content, cancellationToken);
                // The body is read and parsed before the status check because error replies also
                // carry JSON, with error and error_description.
                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                if (!response.IsSuccessStatusCode)
                {
                    // Both fields are optional; a missing one becomes null and TranslateOAuthError
                    // then falls back to the description or to a generic message naming the code.
                    var errorCode = root.TryGetProperty("error", out var err) ? err.GetString() : null;
                    var errorDesc = root.TryGetProperty("error_description", out var desc) ? desc.GetString() : null;
                    return new AdsAuthResult
                    {
                        Success = false,
                        PlatformErrorCode = errorCode,
                        // Google từ chối bằng tiếng Anh (`invalid_grant`, `invalid_client`,
                        // `redirect_uri_mismatch`...). Đổi sang tiếng Việt có hướng xử lý.
                        ErrorMessage = TranslateOAuthError(errorCode, errorDesc)
                    };
                }

                // A 2xx reply without access_token still gives Success false below; only a
                // non-empty access token counts as success.
                var accessToken = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
                // Null when the reply omits refresh_token, which OAuth 2.0 allows for a refresh
                // grant.
                var refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
                // When expires_in is missing a lifetime of 3600 seconds is assumed.
                var expiresInSeconds = root.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 3600;

                // ExpiresAt subtracts 60 seconds: with expires_in 3600 the token is marked as
                // expiring 3540 seconds from now, one minute before the lifetime Google stated.
                return new AdsAuthResult
                {
                    Success = !string.IsNullOrEmpty(accessToken),
                    AccessToken = accessToken,
                    RefreshToken = refreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds - 60),
                    ErrorMessage = string.IsNullOrEmpty(accessToken) ? "Google không trả về access token. Kiểm tra lại Client ID / Client Secret." : null
                };
            }
            catch (Exception ex)
            {
                // Only the connection id is passed to the logger, not the form, so client secret,
                // code and tokens do not reach the log.
                _logger.LogError(ex, "Lỗi khi gọi endpoint token của Google cho kết nối {ConnectionId}", connection.Id);
                return new AdsAuthResult { Success = false, ErrorMessage = $"Không gọi được endpoint xác thực của Google: {ex.Message}" };
            }
        }

        /// <summary>
        /// Đổi mã lỗi OAuth của Google sang thông điệp tiếng Việt kèm hướng xử lý.
        /// Danh sách mã lấy từ RFC 6749 §5.2.
        /// </summary>
        private static string TranslateOAuthError(string? errorCode, string? description)
        {
            // The listed OAuth 2.0 error codes get fixed guidance. Any other code shows Google's
            // description when present, else the code itself, else a placeholder: code
            // "invalid_scope" with description "Bad scope" gives the message ending in ": Bad
            // scope".
            return errorCode switch
            {
                "invalid_grant" => "Mã cấp quyền hoặc refresh token không còn hợp lệ (đã dùng, đã hết hạn, hoặc bị thu hồi). Hãy bấm \"Cấp quyền\" để xác thực lại.",
                "invalid_client" => "Client ID hoặc Client Secret không đúng. Đối chiếu lại với Google Cloud Console.",
                "redirect_uri_mismatch" => "Redirect URI không trùng với giá trị đã khai trong Google Cloud Console.",
                "unauthorized_client" => "Ứng dụng OAuth chưa được phép dùng luồng này. Kiểm tra loại OAuth Client (phải là Web application).",
                "access_denied" => "Người dùng đã từ chối cấp quyền.",
                _ => string.IsNullOrEmpty(description)
                    ? $"Google từ chối yêu cầu xác thực (mã lỗi: {errorCode ?? "không rõ"})."
                    : $"Google từ chối yêu cầu xác thực: {description}"
            };
        }

        /// <inheritdoc />
        public async Task<AdsProbeResult> TestConnectionAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            CancellationToken cancellationToken = default)
        {
            // Started before the credential check so DurationMs covers the whole probe, including
            // the early return for missing fields.
            var stopwatch = Stopwatch.StartNew();

            // ValidateCredentials returns the names of missing settings; when any are missing no
            // API call is made at all.
            var missing = _clientFactory.ValidateCredentials(connection);
            if (missing.Count > 0)
            {
                stopwatch.Stop();
                // Exactly one missing name, RefreshToken, means the other settings are in place
                // and only the OAuth step is outstanding, so the message asks for authorization
                // instead of listing fields.
                var onlyRefreshTokenMissing = missing.Contains("RefreshToken") && missing.Count == 1;
                return new AdsProbeResult
                {
                    Success = false,
                    MissingFields = missing,
                    DurationMs = stopwatch.ElapsedMilliseconds,
                    Message = onlyRefreshTokenMissing
                        ? "Đã có credentials nhưng chưa cấp quyền. Bấm \"Cấp quyền\" để lấy refresh token."
                        : $"Còn thiếu thông tin bắt buộc: {string.Join(", ", missing)}."
                };
            }

            try
            {
                // The call below is made directly, not through ExecuteWithRetryAsync, so a probe
                // makes one attempt and reports the raw library error without waiting for retries.
                var client = _clientFactory.CreateClient(connection);
                var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.CustomerService);
                var response = await service.ListAccessibleCustomersAsync(new ListAccessibleCustomersRequest(), cancellationToken);
                stopwatch.Stop();

                // Counts the customers the authorized Google user can reach. Zero is still Success
                // true, with a message suggesting that user may not belong to a manager account.
                var accountCount = response.ResourceNames?.Count ?? 0;
                return new AdsProbeResult
                {
                    Success = true,
                    AccessibleAccountCount = accountCount,
                    DurationMs = stopwatch.ElapsedMilliseconds,
                    Message = accountCount > 0
                        ? $"Kết nối thành công. Truy cập được {accountCount} tài khoản quảng cáo."
                        : "Gọi API thành công nhưng tài khoản này chưa truy cập được tài khoản quảng cáo nào. Kiểm tra lại tài khoản Google đã cấp quyền có thuộc MCC không."
                };
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Lỗi Google được dịch sang tiếng Việt và đoán ra trường cần kiểm tra
                // (xem `DescribeGoogleError`, `GuessMissingFieldsFromError`).
                var (message, errorCode) = DescribeGoogleError(ex);
                // Logged as a warning, since a failed probe is an expected outcome for wrong
                // credentials.
                _logger.LogWarning(ex, "Kiểm tra kết nối Google Ads thất bại cho kết nối {ConnectionId}", connection.Id);
                // GuessMissingFieldsFromError maps the error code to settings worth rechecking; a
                // code containing USER_PERMISSION_DENIED, for example, yields LoginCustomerId.
                return new AdsProbeResult
                {
                    Success = false,
                    Message = message,
                    PlatformErrorCode = errorCode,
                    DurationMs = stopwatch.ElapsedMilliseconds,
                    MissingFields = GuessMissingFieldsFromError(errorCode)
                };
            }
        }

        /// <inheritdoc />
        public async Task<AdsAccountFetchResult> FetchAccountsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            CancellationToken cancellationToken = default)
        {
            // One client serves the listing and every per-account query in this call.
            var client = _clientFactory.CreateClient(connection);
            var customerService = client.GetService(global::Google.Ads.GoogleAds.Services.V25.CustomerService);

            // A failure here is not caught in this method: the wrapped exception from
            // ExecuteWithRetryAsync goes to the caller, unlike the per-account queries below.
            var response = await ExecuteWithRetryAsync(
                () => customerService.ListAccessibleCustomersAsync(new ListAccessibleCustomersRequest(), cancellationToken),
                "ListAccessibleCustomers", cancellationToken);

            // Resource names look like "customers/1234567890"; a null list is treated as empty.
            // AccessibleCount counts every name, including ones later skipped or reported as
            // errors.
            IEnumerable<string> resourceNames = (IEnumerable<string>?)response.ResourceNames ?? Array.Empty<string>();
            var result = new AdsAccountFetchResult { AccessibleCount = resourceNames.Count() };
            // Shared with AppendClientAccountsAsync so an account reached directly and as a child
            // of a manager, or under two managers, is added once; the first addition wins.
            var seenIds = new HashSet<string>();

            foreach (var resourceName in resourceNames)
            {
                // A name from which no id can be read is skipped without an error entry.
                var customerId = GoogleAdsMapper.ExtractIdFromResourceName(resourceName);
                if (string.IsNullOrEmpty(customerId))
                    continue;

                try
                {
                    // The query is addressed to this customer itself, which is where permissions
                    // and login-customer-id matter, so errors are caught per account and the loop
                    // moves on to the next id.
                    var rows = await SearchAsync(client, customerId, AccountContextGaql, cancellationToken);
                    var row = rows.FirstOrDefault();
                    // A reachable id that returns no customer row is recorded as an error, not as
                    // an account.
                    if (row?.Customer is null)
                    {
                        // Truy cập được tài khoản (có trong ListAccessibleCustomers)
                        // nhưng không trả về thông tin chi tiết.
                        result.Errors.Add(new AdsAccountFetchError
                        {
                            ExternalAccountId = customerId,
                            Message = "Google báo truy cập được tài khoản này nhưng không trả về thông tin chi tiết. Thường là tài khoản quản lý (MCC) chưa liên kết tài khoản quảng cáo nào."
                        });
                        continue;
                    }

                    var customer = row.Customer;
                    // HashSet.Add returns false for an id already present, for example a child
                    // added earlier by a manager's listing; its entry is then not duplicated, but
                    // the manager check below still runs.
                    if (seenIds.Add(customer.Id.ToString()))
                    {
                        // An empty descriptive name falls back to a label built from the customer
                        // id; PlatformPayloadJson keeps the JSON text of the customer message.
                        result.Accounts.Add(new AdsAccountDto
                        {
                            ExternalId = customer.Id.ToString(),
                            Name = string.IsNullOrEmpty(customer.DescriptiveName) ? $"Tài khoản {customerId}" : customer.DescriptiveName,
                            CurrencyCode = customer.CurrencyCode,
                            TimeZone = customer.TimeZone,
                            IsManager = customer.Manager,
                            IsTestAccount = customer.TestAccount,
                            Status = GoogleAdsMapper.ToEntityStatus(customer.Status.ToString()),
                            PlatformPayloadJson = row.Customer.ToString()
                        });
                    }

                    // Nếu là tài khoản quản lý (MCC), dò tiếp danh sách tài khoản con
                    // để chiến dịch thuộc các tài khoản con cũng được đồng bộ.
                    if (customer.Manager)
                        await AppendClientAccountsAsync(client, customerId, connection, result, seenIds, cancellationToken);
                }
                catch (Exception ex)
                {
                    // DiagnosticJson records the customer id, the normalized login-customer-id or
                    // a placeholder when blank, and the query, the values the permission guidance
                    // in TranslateApiError asks to compare.
                    var (message, errorCode) = DescribeGoogleError(ex);
                    _logger.LogWarning(ex, "Không đọc được thông tin tài khoản Google Ads {CustomerId} của kết nối {ConnectionId}",
                        customerId, connection.Id);
                    result.Errors.Add(new AdsAccountFetchError
                    {
                        ExternalAccountId = customerId,
                        Message = message,
                        PlatformErrorCode = errorCode,
                        Endpoint = $"GetCustomer/{customerId}",
                        DiagnosticJson = JsonSerializer.Serialize(new
                        {
                            customerId,
                            LoginCustomerId = GoogleAdsClientFactory.NormalizeCustomerId(connection.LoginCustomerId) ?? "(để trống)",
                            query = AccountContextGaql.Trim(),
                            api = "v25"
                        })
                    });
                }
            }

            // The result can hold accounts and errors together, so one unreadable account does not
            // hide the others.
            return result;
        }

        /// <summary>
        /// Liệt kê tài khoản con của một tài khoản quản lý (MCC) và gộp vào kết
        /// quả nếu chưa có. KHÔNG throw — lỗi riêng của MCC này chỉ ghi vào
        /// <paramref name="result"/>.Errors.
        /// </summary>
        private async Task AppendClientAccountsAsync(
            GoogleAdsClient client,
            string managerCustomerId,
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            AdsAccountFetchResult result,
            HashSet<string> seenIds,
            CancellationToken cancellationToken)
        {
            // Every exception is caught below, including the retry wrapper's final one, so a
            // manager whose children cannot be listed leaves the accounts already found and the
            // remaining managers untouched.
            try
            {
                // Run against the manager's own id; its rows cover the manager at level 0 and the
                // accounts below it.
                var clientRows = await SearchAsync(client, managerCustomerId, ClientCustomerGaql, cancellationToken);
                foreach (var row in clientRows)
                {
                    var customerClient = row.CustomerClient;
                    // Rows without a customer_client message are skipped.
                    if (customerClient is null) continue;

                    var id = customerClient.Id.ToString();
                    // `Level == 0` là bản thân tài khoản quản lý — đã thêm ở trên rồi.
                    if (customerClient.Level == 0) continue;
                    // Ids already in the result, from the direct listing or from another manager,
                    // are skipped entirely. Managers found here are not queried again; only rows
                    // this query returns are added.
                    if (!seenIds.Add(id)) continue;

                    // Same fallback naming as direct accounts, built from the child's id when its
                    // descriptive name is empty.
                    result.Accounts.Add(new AdsAccountDto
                    {
                        ExternalId = id,
                        Name = string.IsNullOrEmpty(customerClient.DescriptiveName) ? $"Tài khoản {id}" : customerClient.DescriptiveName,
                        CurrencyCode = customerClient.CurrencyCode,
                        TimeZone = customerClient.TimeZone,
                        IsManager = customerClient.Manager,
                        IsTestAccount = customerClient.TestAccount,
                        Status = GoogleAdsMapper.ToEntityStatus(customerClient.Status.ToString()),
                        PlatformPayloadJson = customerClient.ToString()
                    });
                }
            }
            catch (Exception ex)
            {
                var (message, errorCode) = DescribeGoogleError(ex);
                _logger.LogWarning(ex, "Không liệt kê được tài khoản con của tài khoản quản lý {ManagerCustomerId} thuộc kết nối {ConnectionId}",
                    managerCustomerId, connection.Id);
                // Error entry keyed by the manager id with an endpoint label naming the child
                // listing, so it is distinguishable from a failure to read the manager itself.
                result.Errors.Add(new AdsAccountFetchError
                {
                    ExternalAccountId = managerCustomerId,
                    Message = $"Không liệt kê được tài khoản con của tài khoản quản lý {managerCustomerId}. {message}",
                    PlatformErrorCode = errorCode,
                    Endpoint = $"ListCustomerClients/{managerCustomerId}",
                    DiagnosticJson = JsonSerializer.Serialize(new
                    {
                        managerCustomerId,
                        LoginCustomerId = GoogleAdsClientFactory.NormalizeCustomerId(connection.LoginCustomerId) ?? "(để trống)",
                        query = ClientCustomerGaql.Trim(),
                        api = "v25"
                    })
                });
            }
        }

        /// <inheritdoc />
        public async Task<List<AdsCampaignDto>> FetchCampaignsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, string externalAccountId,
            CancellationToken cancellationToken = default)
        {
            // Client and normalized id are used for one query; nothing is cached between calls.
            var client = _clientFactory.CreateClient(connection);
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);

            // All pages are collected before mapping; a failure throws the wrapped exception and
            // no partial list is returned.
            var rows = await SearchAsync(client, customerId, CampaignGaql, cancellationToken);

            // Rows without a campaign are dropped. A budget whose Period is CustomPeriod maps to
            // Total; any other period, and a missing budget, map to Daily, and BudgetAmount is 0
            // when the row has no budget. RawResponseJson is the whole row's JSON.
            return rows
                .Where(r => r.Campaign is not null)
                .Select(r => new AdsCampaignDto
                {
                    ExternalId = r.Campaign.Id.ToString(),
                    ExternalAccountId = customerId,
                    Name = r.Campaign.Name ?? string.Empty,
                    Status = GoogleAdsMapper.ToEntityStatus(r.Campaign.Status.ToString()),
                    Objective = GoogleAdsMapper.ToObjective(r.Campaign.AdvertisingChannelType.ToString()),
                    ChannelType = r.Campaign.AdvertisingChannelType.ToString(),
                    ChannelSubType = r.Campaign.AdvertisingChannelSubType.ToString(),
                    BiddingStrategy = r.Campaign.BiddingStrategyType.ToString(),
                    StartDate = GoogleAdsMapper.ParseGoogleDate(r.Campaign.StartDateTime),
                    EndDate = GoogleAdsMapper.ParseGoogleDate(r.Campaign.EndDateTime),
                    ExternalBudgetId = r.CampaignBudget?.Id.ToString(),
                    BudgetAmount = r.CampaignBudget is not null
                        ? GoogleAdsMapper.FromMicros(r.CampaignBudget.AmountMicros)
                        : 0m,
                    BudgetType = r.CampaignBudget?.Period.ToString() == "CustomPeriod"
                        ? AdsBudgetType.Total
                        : AdsBudgetType.Daily,
                    CurrencyCode = r.Customer?.CurrencyCode,
                    RawResponseJson = r.ToString()
                })
                .ToList();
        }

        /// <inheritdoc />
        public async Task<List<AdsGroupDto>> FetchAdGroupsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, string externalAccountId,
            string? externalCampaignId = null, CancellationToken cancellationToken = default)
        {
            // A new client per call, as in every fetch method.
            var client = _clientFactory.CreateClient(connection);
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);

            // A blank campaign id sends the base query; otherwise
            // GoogleAdsGaql.AdGroupsByCampaignFilter derives the filtered text from it.
            var query = string.IsNullOrWhiteSpace(externalCampaignId)
                ? AdGroupGaql
                : GoogleAdsGaql.AdGroupsByCampaignFilter(AdGroupGaql, externalCampaignId);
            var rows = await SearchAsync(client, customerId, query, cancellationToken);

            // A bid of 0 or less becomes null, so a group without its own bid is not reported as
            // bidding zero; ExternalCampaignId is empty when the row lacks the campaign.
            return rows
                .Where(r => r.AdGroup is not null)
                .Select(r => new AdsGroupDto
                {
                    ExternalId = r.AdGroup.Id.ToString(),
                    ExternalCampaignId = r.Campaign is not null ? r.Campaign.Id.ToString() : string.Empty,
                    Name = r.AdGroup.Name ?? string.Empty,
                    Status = GoogleAdsMapper.ToEntityStatus(r.AdGroup.Status.ToString()),
                    GroupType = r.AdGroup.Type.ToString(),
                    CpcBid = r.AdGroup.CpcBidMicros > 0 ? GoogleAdsMapper.FromMicros(r.AdGroup.CpcBidMicros) : null,
                    CurrencyCode = r.Customer?.CurrencyCode,
                    RawResponseJson = r.ToString()
                })
                .ToList();
        }

        /// <inheritdoc />
        public async Task<List<AdsScheduleDto>> FetchSchedulesAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, string externalAccountId,
            string? externalCampaignId = null, CancellationToken cancellationToken = default)
        {
            var client = _clientFactory.CreateClient(connection);
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);

            // AD_SCHEDULE chỉ có ở cấp chiến dịch.
            var query = string.IsNullOrWhiteSpace(externalCampaignId)
                ? AdScheduleGaql
                : GoogleAdsGaql.AdSchedulesByCampaignFilter(AdScheduleGaql, externalCampaignId);
            // The campaign filter applies only when an id is given, as with ad groups.
            var rows = await SearchAsync(client, customerId, query, cancellationToken);

            var result = new List<AdsScheduleDto>();
            foreach (var row in rows)
            {
                var criterion = row.CampaignCriterion;
                // Rows without an ad_schedule are skipped.
                if (criterion?.AdSchedule is null) continue;

                var info = criterion.AdSchedule;
                // ToDayOfWeek returns null for values it cannot map, and such rows are skipped
                // rather than failing the whole fetch.
                var dayOfWeek = GoogleAdsMapper.ToDayOfWeek(info.DayOfWeek.ToString());
                if (dayOfWeek is null) continue;

                // The campaign id comes from the row when present, else from the criterion's
                // campaign resource name. Minutes go through ToMinute, and BidModifier is null
                // unless the criterion carries one.
                result.Add(new AdsScheduleDto
                {
                    ExternalId = criterion.CriterionId.ToString(),
                    ExternalCampaignId = row.Campaign is not null
                        ? row.Campaign.Id.ToString()
                        : GoogleAdsMapper.ExtractIdFromResourceName(criterion.Campaign),
                    DayOfWeek = dayOfWeek.Value,
                    StartHour = info.StartHour,
                    StartMinute = GoogleAdsMapper.ToMinute(info.StartMinute.ToString()),
                    EndHour = info.EndHour,
                    EndMinute = GoogleAdsMapper.ToMinute(info.EndMinute.ToString()),
                    BidModifier = criterion.HasBidModifier ? (decimal?)criterion.BidModifier : null,
                    Status = GoogleAdsMapper.ToEntityStatus(criterion.Status.ToString()),
                    RawResponseJson = row.ToString()
                });
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<List<AdsMetricDto>> FetchMetricsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, string externalAccountId,
            DateOnly from, DateOnly to, AdsMetricLevel level, CancellationToken cancellationToken = default)
        {
            // from equal to to is allowed and fetches one day; from after to throws before any
            // client is created.
            if (from > to) throw new ArgumentException("Ngày bắt đầu không được sau ngày kết thúc.", nameof(from));

            // Client and id as in the other fetches; the level switch below picks one of four
            // templates.
            var client = _clientFactory.CreateClient(connection);
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);

            // Truy vấn GAQL theo ngày cho từng cấp:
            //   - campaign    ← `FROM campaign`
            //   - group       ← `FROM ad_group`
            //   - ad          ← `FROM ad_group_ad`
            //   - keyword     ← `FROM keyword_view` (không lấy `video_trueview_views`)
            var template = level switch
            {
                AdsMetricLevel.Campaign => """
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
                    """,
                AdsMetricLevel.Group => """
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
                    """,
                AdsMetricLevel.Ad => """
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
                    """,
                AdsMetricLevel.Keyword => """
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
                    """,
                _ => throw new NotSupportedException($"Cấp số liệu {level} chưa được hỗ trợ cho Google Ads.")
            };

            // Each template carries '{0}' and '{1}' slots in its BETWEEN clause; they are handed
            // with from and to to GoogleAdsGaql.WithDateRange to produce the final query.
            var query = GoogleAdsGaql.WithDateRange(template, from, to);
            // Metrics use SearchStream instead of paged Search. Segmenting by segments.date gives
            // one row per entity per day, so 3 campaigns over 7 days can give up to 21 rows, all
            // held in memory before mapping.
            var rows = await SearchStreamAsync(client, customerId, query, cancellationToken);

            var result = new List<AdsMetricDto>();
            foreach (var row in rows)
            {
                // Rows without metrics or segments cannot give a dated figure and are skipped.
                if (row.Metrics is null || row.Segments is null) continue;

                // The id is taken from the resource matching the level, e.g. the criterion id for
                // Keyword; a missing one skips the row.
                var externalId = level switch
                {
                    AdsMetricLevel.Campaign => row.Campaign?.Id.ToString(),
                    AdsMetricLevel.Group => row.AdGroup?.Id.ToString(),
                    AdsMetricLevel.Ad => row.AdGroupAd?.Ad?.Id.ToString(),
                    AdsMetricLevel.Keyword => row.AdGroupCriterion?.CriterionId.ToString(),
                    _ => null
                };
                if (string.IsNullOrEmpty(externalId)) continue;

                // An unparseable date also skips the row, so the result can hold fewer rows than
                // Google returned.
                var date = GoogleAdsMapper.ParseGoogleDate(row.Segments.Date);
                if (date is null) continue;

                // Cost and CPC go through FromMicros; conversions are cast from double to decimal.
                // CTR is multiplied by 100, so 0.0523 becomes 5.23. The keyword template does not
                // select video views, so VideoViews is fixed at 0 for that level.
                result.Add(new AdsMetricDto
                {
                    Level = level,
                    ExternalId = externalId,
                    ExternalAccountId = customerId,
                    Date = date.Value,
                    Impressions = row.Metrics.Impressions,
                    Clicks = row.Metrics.Clicks,
                    Cost = GoogleAdsMapper.FromMicros(row.Metrics.CostMicros),
                    CurrencyCode = row.Customer?.CurrencyCode,
                    Conversions = (decimal)row.Metrics.Conversions,
                    ConversionValue = (decimal)row.Metrics.ConversionsValue,
                    // Google trả CTR dạng phần thập phân (0.1 = 10%).
                    Ctr = ((decimal)row.Metrics.Ctr) * 100m,
                    Cpc = GoogleAdsMapper.FromMicros(row.Metrics.AverageCpc),
                    VideoViews = level == AdsMetricLevel.Keyword ? 0 : row.Metrics.VideoTrueviewViews,
                    RawResponseJson = row.ToString()
                });
            }

            // Rows keep the ORDER BY segments.date order of the query.
            return result;
        }

        /// <inheritdoc />
        public Task<AdsMutateResult> PublishCampaignAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            AdsCampaignPublishRequest request, CancellationToken cancellationToken = default)
            => MutateCampaignTreeAsync(connection, request, validateOnly: false, cancellationToken);

        /// <inheritdoc />
        public Task<AdsMutateResult> ValidateCampaignAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            AdsCampaignPublishRequest request, CancellationToken cancellationToken = default)
            => MutateCampaignTreeAsync(connection, request, validateOnly: true, cancellationToken);

        /// <summary>
        /// Đẩy/kiểm tra cả cây chiến dịch trong MỘT lần gọi mutate.
        ///
        /// Tham chiếu tạm (`-1`, `-2`, ...) đặt tên tạm cho budget/campaign/nhóm,
        /// mọi thao tác con đều trỏ vào, máy chủ tự gán ID thật rồi trả về trong response
        /// (https://developers.google.com/google-ads/api/docs/mutating-in-bulk).
        /// </summary>
        private async Task<AdsMutateResult> MutateCampaignTreeAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            AdsCampaignPublishRequest request, bool validateOnly, CancellationToken cancellationToken)
        {
            // Checked before building anything; an empty id returns a failed result without any
            // call.
            var customerId = GoogleAdsMapper.NormalizeCustomerId(request.ExternalAccountId);
            if (string.IsNullOrEmpty(customerId))
                return Failure("Thiếu ID tài khoản quảng cáo để đẩy chiến dịch lên Google.");

            // Built outside the try, so an exception thrown while building the operations
            // propagates to the caller instead of becoming a failed result.
            var plan = BuildCampaignTreeOperations(customerId, request);

            try
            {
                var client = _clientFactory.CreateClient(connection);
                // GoogleAdsService.Mutate accepts operations of every resource type in one
                // request, which lets the whole tree go in one call.
                var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.GoogleAdsService);

                var mutateRequest = new MutateGoogleAdsRequest
                {
                    CustomerId = customerId,
                    // `partial_failure = false` để Google tự từ chối nguyên cả
                    // cây khi thiếu dữ liệu bắt buộc, thay vì để nửa vời.
                    PartialFailure = false,
                    ValidateOnly = validateOnly
                };
                // Google executes and answers operations in the order sent. The plan orders
                // budget, campaign, campaign criteria, then each group followed by its ads and
                // keywords, so every temporary resource name is created before an operation refers
                // to it.
                mutateRequest.MutateOperations.AddRange(plan.Operations);

                // A transient failure resends the whole batch; with partial failure off a rejected
                // batch creates none of its resources.
                var response = await ExecuteWithRetryAsync(
                    () => service.MutateAsync(mutateRequest, cancellationToken),
                    validateOnly ? "ValidateCampaign" : "PublishCampaign", cancellationToken);

                // A validate-only response carries no created resources, so no ids are read;
                // Success here only means Google accepted the data.
                if (validateOnly)
                    return new AdsMutateResult
                    {
                        Success = true,
                        Message = "Google đã kiểm tra và chấp nhận dữ liệu. Chiến dịch chưa được tạo.",
                        RawResponseJson = response.ToString()
                    };

                // Ids are read back by position through the plan's Sequence list.
                return ReadMutateResponse(response, plan);
            }
            catch (Exception ex)
            {
                // Logs the action, campaign name and customer; the returned result carries the
                // translated message.
                _logger.LogError(ex, "{Action} chiến dịch \"{Name}\" lên tài khoản Google {CustomerId} thất bại",
                    validateOnly ? "Kiểm tra" : "Đẩy", request.Name, customerId);
                return FailureFrom(ex);
            }
        }

        /// <summary>
        /// Builds the mutate list and a parallel node list for one campaign tree. Temporary ids are
        /// fixed for budget (-1) and campaign (-2) and count down from -3 for groups, so two groups
        /// become customers/123/adGroups/-3 and -4.
        /// </summary>
        private static CampaignTreePlan BuildCampaignTreeOperations(string customerId, AdsCampaignPublishRequest request)
        {
            var plan = new CampaignTreePlan();

            // Tham chiếu tạm cho ngân sách, chiến dịch và các nhóm quảng cáo.
            var budgetResource = TempResource(customerId, "campaignBudgets", -1);
            // The campaign's own operations refer to the budget by this temporary name, not by a
            // real id.
            var campaignResource = TempResource(customerId, "campaigns", -2);
            // Decremented once per group below; ads and keywords refer to their group's temporary
            // name.
            var tempIdSequence = -3;

            // Tạo ngân sách
            plan.Operations.Add(new MutateOperation
            {
                CampaignBudgetOperation = new CampaignBudgetOperation
                {
                    Create = new CampaignBudget
                    {
                        ResourceName = budgetResource,
                        // Tên phải duy nhất trong tài khoản, nên đính thêm thời điểm tạo.
                        Name = $"{Shorten(request.Name, 200)} – {DateTime.Now:yyyyMMddHHmmss}",
                        AmountMicros = GoogleAdsMapper.ToMicros(request.BudgetAmount),
                        // Phân phối đồng đều trong ngày
                        DeliveryMethod = BudgetDeliveryMethodEnum.Types.BudgetDeliveryMethod.Standard,
                        // Không cho dùng chung
                        ExplicitlyShared = false
                    }
                }
            });
            // Every Operations.Add is followed by exactly one Sequence.Add, keeping both lists the
            // same length so ReadMutateResponse reads response i as node i. The budget name
            // truncates the request name to 200 characters and appends the local time as
            // yyyyMMddHHmmss; the amount goes through ToMicros.
            plan.Sequence.Add(CampaignTreeNode.Budget(budgetResource));

            // Tạo campaign
            var campaign = new Campaign
            {
                ResourceName = campaignResource,
                Name = Shorten(request.Name, 255),
                Status = ToCampaignStatus(request.DesiredStatus),
                AdvertisingChannelType = AdvertisingChannelTypeEnum.Types.AdvertisingChannelType.Search,
                CampaignBudget = budgetResource,
                ManualCpc = new ManualCpc { EnhancedCpcEnabled = false },
                NetworkSettings = new Campaign.Types.NetworkSettings
                {
                    TargetGoogleSearch = true,
                    TargetSearchNetwork = false,
                    TargetContentNetwork = false,
                    TargetPartnerSearchNetwork = false
                }
            };
            // Start and end dates are optional; when absent the campaign fields stay unset.
            if (request.StartDate.HasValue)
                campaign.StartDateTime = GoogleAdsMapper.ToGoogleStartDateTime(request.StartDate.Value);
            if (request.EndDate.HasValue)
                campaign.EndDateTime = GoogleAdsMapper.ToGoogleEndDateTime(request.EndDate.Value);

            // A search-only campaign with manual CPC, enhanced CPC off, targeting Google Search
            // only. Its status follows DesiredStatus through ToCampaignStatus, so any value other
            // than Active or Removed becomes Paused.
            plan.Operations.Add(new MutateOperation { CampaignOperation = new CampaignOperation { Create = campaign } });
            plan.Sequence.Add(CampaignTreeNode.Campaign(campaignResource));

            // Vị trí + ngôn ngữ áp ở cấp CHIẾN DỊCH, lấy từ nhóm đầu tiên có khai báo targeting.
            var firstTargetingSource = request.Groups.Select(g => g.Targeting).FirstOrDefault(t => t is not null);
            // Locations and languages come from the first group whose Targeting is not null; later
            // groups' lists are not used. Distinct trims and removes case-insensitive duplicates,
            // a null list gives no criteria, and each id becomes geoTargetConstants/{id}.
            foreach (var locationId in Distinct(firstTargetingSource?.LocationIds))
            {
                plan.Operations.Add(new MutateOperation
                {
                    CampaignCriterionOperation = new CampaignCriterionOperation
                    {
                        Create = new global::Google.Ads.GoogleAds.V25.Resources.CampaignCriterion
                        {
                            // Refers to the campaign by its temporary resource name from the same
                            // request.
                            Campaign = campaignResource,
                            Location = new LocationInfo { GeoTargetConstant = $"geoTargetConstants/{locationId}" }
                        }
                    }
                });
                // Criteria get Other nodes, so their response items are passed over when ids are
                // read back.
                plan.Sequence.Add(CampaignTreeNode.Other());
            }
            // Language ids become languageConstants/{id}, with the same source and deduplication
            // as locations.
            foreach (var languageId in Distinct(firstTargetingSource?.LanguageIds))
            {
                plan.Operations.Add(new MutateOperation
                {
                    CampaignCriterionOperation = new CampaignCriterionOperation
                    {
                        Create = new global::Google.Ads.GoogleAds.V25.Resources.CampaignCriterion
                        {
                            Campaign = campaignResource,
                            Language = new LanguageInfo { LanguageConstant = $"languageConstants/{languageId}" }
                        }
                    }
                });
                plan.Sequence.Add(CampaignTreeNode.Other());
            }

            // Tạo các nhóm quảng cáo trong chiến dịch
            foreach (var group in request.Groups)
            {
                // Each group takes the next negative id, so its ads and keywords point at a name
                // unique within the request.
                var groupResource = TempResource(customerId, "adGroups", tempIdSequence--);

                var adGroup = new AdGroup
                {
                    ResourceName = groupResource,
                    Name = Shorten(group.Name, 255),
                    Campaign = campaignResource,
                    Status = ToAdGroupStatus(request.DesiredStatus),
                    Type = AdGroupTypeEnum.Types.AdGroupType.SearchStandard
                };
                // The pattern is false for null and for values of 0 or less; the group then has no
                // bid of its own.
                if (group.CpcBid is > 0)
                    adGroup.CpcBidMicros = GoogleAdsMapper.ToMicros(group.CpcBid.Value);

                plan.Operations.Add(new MutateOperation { AdGroupOperation = new AdGroupOperation { Create = adGroup } });
                // The group node is keyed by the request's group name, not the shortened one; two
                // groups with the same name share a key, and the later response overwrites the
                // earlier one in ExternalGroupIds.
                plan.Sequence.Add(CampaignTreeNode.Group(group.Name));

                // Quảng cáo thuộc nhóm — kiểu Responsive Search Ad:
                // headlines, descriptions, 2 path hiển thị và final URL.
                foreach (var creative in group.Creatives)
                {
                    // Responsive search ad text: headlines and descriptions are trimmed, blanks
                    // dropped and duplicates removed case-insensitively; no count or length check
                    // against CreativeLimits is made here.
                    var info = new ResponsiveSearchAdInfo();
                    info.Headlines.AddRange(Distinct(creative.Headlines).Select(x => new AdTextAsset { Text = x }));
                    info.Descriptions.AddRange(Distinct(creative.Descriptions).Select(x => new AdTextAsset { Text = x }));
                    // Display paths are trimmed; a blank one leaves the field unset.
                    if (!string.IsNullOrWhiteSpace(creative.Path1))
                        info.Path1 = creative.Path1.Trim();
                    if (!string.IsNullOrWhiteSpace(creative.Path2))
                        info.Path2 = creative.Path2.Trim();

                    var ad = new Ad { ResponsiveSearchAd = info };
                    // At most one final URL is added, and only when given.
                    if (!string.IsNullOrWhiteSpace(creative.FinalUrl))
                        ad.FinalUrls.Add(creative.FinalUrl.Trim());

                    plan.Operations.Add(new MutateOperation
                    {
                        AdGroupAdOperation = new AdGroupAdOperation
                        {
                            Create = new AdGroupAd
                            {
                                AdGroup = groupResource,
                                Status = ToAdGroupAdStatus(request.DesiredStatus),
                                Ad = ad
                            }
                        }
                    });
                    // Ads in the same group with the same first headline get the same key from
                    // BuildAdKey.
                    plan.Sequence.Add(CampaignTreeNode.Ad(BuildAdKey(group.Name, creative)));
                }

                // Từ khoá của nhóm; kiểu khớp đọc từ cách viết `[exact]` / `"phrase"`.
                foreach (var keyword in Distinct(group.Targeting?.Keywords))
                {
                    // Bracket or quote notation picks the match type, e.g. "[running shoes]" gives
                    // Exact with text "running shoes". Keywords are created Enabled whatever
                    // DesiredStatus is.
                    var (text, matchType) = ParseKeyword(keyword);
                    plan.Operations.Add(new MutateOperation
                    {
                        AdGroupCriterionOperation = new AdGroupCriterionOperation
                        {
                            Create = new global::Google.Ads.GoogleAds.V25.Resources.AdGroupCriterion
                            {
                                AdGroup = groupResource,
                                Status = AdGroupCriterionStatusEnum.Types.AdGroupCriterionStatus.Enabled,
                                Keyword = new KeywordInfo { Text = text, MatchType = matchType }
                            }
                        }
                    });
                    // Keyword ids are not read back for a published tree, so they get Other nodes.
                    plan.Sequence.Add(CampaignTreeNode.Other());
                }
            }

            return plan;
        }

        /// <summary>
        /// Đọc <see cref="MutateGoogleAdsResponse.MutateOperationResponses"/> bám
        /// đúng thứ tự đã gửi.
        /// </summary>
        private static AdsMutateResult ReadMutateResponse(MutateGoogleAdsResponse response, CampaignTreePlan plan)
        {
            // Success starts true and is withdrawn only when no campaign id can be read.
            var result = new AdsMutateResult
            {
                Success = true,
                Message = "Đã tạo chiến dịch trên Google Ads ở trạng thái tạm dừng.",
                RawResponseJson = response.ToString()
            };

            var responses = response.MutateOperationResponses;
            // Response i belongs to operation i and node i; the loop stops at the shorter list.
            // With one location, index 0 is the budget, 1 the campaign and 2 the location, which
            // is passed over.
            for (var i = 0; i < responses.Count && i < plan.Sequence.Count; i++)
            {
                var node = plan.Sequence[i];
                var responseItem = responses[i];
                switch (node.Kind)
                {
                    case CampaignTreeNodeKind.Budget:
                        // Ids come from resource names such as customers/123/campaignBudgets/456,
                        // read by ExtractIdFromResourceName.
                        result.ExternalBudgetId = GoogleAdsMapper.ExtractIdFromResourceName(responseItem.CampaignBudgetResult?.ResourceName);
                        break;
                    case CampaignTreeNodeKind.Campaign:
                        result.ExternalCampaignId = GoogleAdsMapper.ExtractIdFromResourceName(responseItem.CampaignResult?.ResourceName);
                        break;
                    case CampaignTreeNodeKind.Group:
                        // Stored under the group name; an empty id or a null key leaves no entry.
                        var groupId = GoogleAdsMapper.ExtractIdFromResourceName(responseItem.AdGroupResult?.ResourceName);
                        if (!string.IsNullOrEmpty(groupId) && node.Key is not null)
                            result.ExternalGroupIds[node.Key] = groupId;
                        break;
                    case CampaignTreeNodeKind.Ad:
                        // Resource name dạng `adGroupAds/{adGroupId}~{adId}` — lấy phần ID quảng cáo.
                        var adId = GoogleAdsMapper.ExtractChildIdFromResourceName(responseItem.AdGroupAdResult?.ResourceName);
                        // Stored under the key from BuildAdKey, so the caller can match it to the
                        // creative it sent.
                        if (!string.IsNullOrEmpty(adId) && node.Key is not null)
                            result.ExternalAdIds[node.Key] = adId;
                        break;
                }
            }

            // A campaign id is the minimum for a usable result; without one the call counts as
            // failed even though Google accepted it.
            if (string.IsNullOrEmpty(result.ExternalCampaignId))
            {
                result.Success = false;
                result.Message = "Google không trả về ID chiến dịch. Hãy kiểm tra log đồng bộ và tài khoản quảng cáo.";
            }
            return result;
        }

        /// <inheritdoc />
        public async Task<AdsMutateResult> UpdateCampaignAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            AdsCampaignUpdateRequest request, CancellationToken cancellationToken = default)
        {
            // Both ids are required; either missing returns a failure without a call.
            var customerId = GoogleAdsMapper.NormalizeCustomerId(request.ExternalAccountId);
            if (string.IsNullOrEmpty(customerId) || string.IsNullOrWhiteSpace(request.ExternalCampaignId))
                return Failure("Thiếu ID tài khoản hoặc ID chiến dịch bên Google để cập nhật.");

            // An update needs only the resource name and the fields to change, e.g.
            // customers/123/campaigns/456 with a new name.
            var campaign = new Campaign { ResourceName = $"customers/{customerId}/campaigns/{request.ExternalCampaignId}" };
            var hasChange = false;
            // Each assignment sets hasChange; a blank name or null status and dates change
            // nothing. Names are cut to 255 characters.
            if (!string.IsNullOrWhiteSpace(request.Name)) { campaign.Name = Shorten(request.Name, 255); hasChange = true; }
            if (request.Status.HasValue) { campaign.Status = ToCampaignStatus(request.Status.Value); hasChange = true; }
            if (request.StartDate.HasValue) { campaign.StartDateTime = GoogleAdsMapper.ToGoogleStartDateTime(request.StartDate.Value); hasChange = true; }
            if (request.EndDate.HasValue) { campaign.EndDateTime = GoogleAdsMapper.ToGoogleEndDateTime(request.EndDate.Value); hasChange = true; }

            // Nothing to send still counts as success and echoes the campaign id.
            if (!hasChange)
                return new AdsMutateResult
                {
                    Success = true,
                    Message = "Không có thay đổi nào cần đẩy lên Google.",
                    ExternalCampaignId = request.ExternalCampaignId
                };

            // FieldMasks.AllSetFieldsOf builds the mask from the fields assigned above, so a
            // status-only request leaves name and dates alone.
            var operation = new MutateOperation
            {
                CampaignOperation = new CampaignOperation
                {
                    Update = campaign,
                    UpdateMask = FieldMasks.AllSetFieldsOf(campaign)
                }
            };
            // The campaign id is echoed in the result; the operation runs through
            // ExecuteSingleOperationAsync, never validate-only.
            return await ExecuteSingleOperationAsync(connection, customerId, operation, "UpdateCampaign",
                "Đã cập nhật chiến dịch trên Google Ads.", externalCampaignId: request.ExternalCampaignId,
                cancellationToken: cancellationToken);
        }

        /// <inheritdoc />
        /// <remarks>
        /// Riêng với <paramref name="level"/> là <see cref="AdsEntityLevel.Ad"/>:
        /// resource name quảng cáo có dạng `{adGroupId}~{adId}`
        /// (https://developers.google.com/google-ads/api/docs/management/ad-group-ads),
        /// nên cần nhóm cha trong <paramref name="externalParentId"/>.
        /// </remarks>
        public async Task<AdsMutateResult> ChangeStatusAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            string externalAccountId, AdsEntityLevel level, string externalId, AdsEntityStatus status,
            string? externalParentId = null, CancellationToken cancellationToken = default)
        {
            // The account and entity ids are required; either missing fails without a call.
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);
            if (string.IsNullOrEmpty(customerId) || string.IsNullOrWhiteSpace(externalId))
                return Failure("Thiếu ID tài khoản hoặc ID đối tượng bên Google để đổi trạng thái.");
            // Draft has no Google counterpart, so it is refused before anything is built.
            if (status == AdsEntityStatus.Draft)
                return Failure("Trạng thái nháp chỉ có trong LADA, không đẩy lên Google được.");

            MutateOperation operation;
            string successMessage;
            // Each case builds a resource holding only the new status and a mask of the fields
            // set; levels not listed, such as Keyword, fail in the default branch.
            switch (level)
            {
                case AdsEntityLevel.Campaign:
                {
                    var campaign = new Campaign
                    {
                        ResourceName = $"customers/{customerId}/campaigns/{externalId}",
                        Status = ToCampaignStatus(status)
                    };
                    operation = new MutateOperation
                    {
                        CampaignOperation = new CampaignOperation
                        {
                            Update = campaign, UpdateMask = FieldMasks.AllSetFieldsOf(campaign)
                        }
                    };
                    successMessage = $"Đã đổi trạng thái chiến dịch thành {status.GetDescription()} trên Google Ads.";
                    break;
                }
                case AdsEntityLevel.Group:
                {
                    var adGroup = new AdGroup
                    {
                        ResourceName = $"customers/{customerId}/adGroups/{externalId}",
                        Status = ToAdGroupStatus(status)
                    };
                    operation = new MutateOperation
                    {
                        AdGroupOperation = new AdGroupOperation
                        {
                            Update = adGroup, UpdateMask = FieldMasks.AllSetFieldsOf(adGroup)
                        }
                    };
                    successMessage = $"Đã đổi trạng thái nhóm quảng cáo thành {status.GetDescription()} trên Google Ads.";
                    break;
                }
                case AdsEntityLevel.Ad:
                {
                    // Ad-group-ad resource names need the parent group, so a blank parent id fails
                    // before a request is made.
                    if (string.IsNullOrWhiteSpace(externalParentId))
                        return Failure("Thiếu ID nhóm quảng cáo bên Google nên không xác định được quảng cáo cần đổi trạng thái. Hãy đồng bộ lại nhóm từ nền tảng rồi thử lại.");
                    // Composite name, e.g. customers/123/adGroupAds/456~789 for ad 789 in group
                    // 456.
                    var adGroupAd = new AdGroupAd
                    {
                        ResourceName = $"customers/{customerId}/adGroupAds/{externalParentId}~{externalId}",
                        Status = ToAdGroupAdStatus(status)
                    };
                    operation = new MutateOperation
                    {
                        AdGroupAdOperation = new AdGroupAdOperation
                        {
                            Update = adGroupAd, UpdateMask = FieldMasks.AllSetFieldsOf(adGroupAd)
                        }
                    };
                    successMessage = $"Đã đổi trạng thái quảng cáo thành {status.GetDescription()} trên Google Ads.";
                    break;
                }
                default:
                    return Failure($"Cấp đối tượng {level} chưa hỗ trợ đổi trạng thái trên Google Ads.");
            }

            // The action name, e.g. ChangeStatus.Group, appears in retry logs and in the wrapped
            // exception's Data["Action"].
            return await ExecuteSingleOperationAsync(connection, customerId, operation,
                    $"ChangeStatus.{level}", successMessage, cancellationToken: cancellationToken);
        }

        /// <inheritdoc />
        public async Task<AdsMutateResult> ChangeBudgetAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection,
            string externalAccountId, string externalBudgetId, decimal dailyBudget,
            CancellationToken cancellationToken = default)
        {
            // Account and budget ids are required; either missing fails without a call.
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);
            if (string.IsNullOrEmpty(customerId) || string.IsNullOrWhiteSpace(externalBudgetId))
                return Failure("Thiếu ID tài khoản hoặc ID ngân sách bên Google để cập nhật.");
            // Zero or negative amounts are refused locally before reaching Google.
            if (dailyBudget <= 0)
                return Failure("Ngân sách theo ngày phải lớn hơn 0.");

            // Only the amount is set, so delivery method and sharing are untouched; the amount
            // goes through ToMicros.
            var budget = new CampaignBudget
            {
                ResourceName = $"customers/{customerId}/campaignBudgets/{externalBudgetId}",
                AmountMicros = GoogleAdsMapper.ToMicros(dailyBudget)
            };
            var operation = new MutateOperation
            {
                CampaignBudgetOperation = new CampaignBudgetOperation
                {
                    Update = budget, UpdateMask = FieldMasks.AllSetFieldsOf(budget)
                }
            };
            var result = await ExecuteSingleOperationAsync(connection, customerId, operation,
                    "ChangeBudget", "Đã cập nhật ngân sách trên Google Ads.",
                    cancellationToken: cancellationToken);
            // The budget id is echoed only on success.
            if (result.Success)
                result.ExternalBudgetId = externalBudgetId;
            return result;
        }

        /// <inheritdoc />
        public async Task<AdsMutateResult> UpdateGroupBidsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, AdsGroupBidApplyRequest request,
            bool validateOnly = false, CancellationToken cancellationToken = default)
        {
            // Only the account id is checked here; each group id is checked in the loop.
            var customerId = GoogleAdsMapper.NormalizeCustomerId(request.ExternalAccountId);
            if (string.IsNullOrEmpty(customerId))
                return Failure("Thiếu ID tài khoản bên Google để đổi giá thầu nhóm quảng cáo.");

            // An empty batch succeeds without a call.
            if (request.Operations.Count == 0)
                return new AdsMutateResult { Success = true, Message = "Không có nhóm nào cần đổi giá thầu." };

            var operations = new List<MutateOperation>();
            // The first invalid entry fails the whole batch before anything is sent, so Google
            // never receives part of it.
            foreach (var op in request.Operations)
            {
                if (string.IsNullOrWhiteSpace(op.ExternalGroupId))
                    return Failure($"Không đổi được giá thầu nhóm \"{op.GroupName}\" vì thiếu ID nhóm bên Google. Hãy đồng bộ lại nhóm từ nền tảng rồi thử lại.");
                if (op.CpcBid <= 0)
                    return Failure($"Giá thầu của nhóm \"{op.GroupName}\" phải lớn hơn 0 (đang là {op.CpcBid}). Đây là lỗi lập trình, không gửi lên Google.");

                var adGroup = new AdGroup
                {
                    ResourceName = $"customers/{customerId}/adGroups/{op.ExternalGroupId}",
                    CpcBidMicros = GoogleAdsMapper.ToMicros(op.CpcBid)
                };
                // Mask names cpc_bid_micros explicitly, so only the group's default bid changes.
                var updateMask = new FieldMask();
                updateMask.Paths.Add("cpc_bid_micros");
                operations.Add(new MutateOperation
                {
                    AdGroupOperation = new AdGroupOperation { Update = adGroup, UpdateMask = updateMask }
                });
            }

            try
            {
                var client = _clientFactory.CreateClient(connection);
                var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.GoogleAdsService);

                var mutateRequest = new MutateGoogleAdsRequest
                {
                    CustomerId = customerId,
                    PartialFailure = false,
                    ValidateOnly = validateOnly
                };
                // All groups go in one mutate with partial failure off, so either every bid
                // changes or none does.
                mutateRequest.MutateOperations.AddRange(operations);

                var response = await ExecuteWithRetryAsync(
                    () => service.MutateAsync(mutateRequest, cancellationToken),
                    validateOnly ? "ValidateGroupBids" : "ApplyGroupBids", cancellationToken);

                // The count in the message is the number of operations sent, one per group.
                return new AdsMutateResult
                {
                    Success = true,
                    RawResponseJson = response.ToString(),
                    Message = validateOnly
                        ? $"Google đã kiểm tra và chấp nhận {operations.Count} thay đổi giá thầu. Giá thầu trên nền tảng chưa bị sửa."
                        : $"Đã đổi giá thầu {operations.Count} nhóm quảng cáo trên Google Ads."
                };
            }
            catch (Exception ex)
            {
                // Logs the action, group count and customer; the result carries the translated
                // message.
                _logger.LogError(ex, "{Action} giá thầu {Count} nhóm trên tài khoản Google {CustomerId} thất bại",
                    validateOnly ? "Kiểm tra" : "Đổi", operations.Count, customerId);
                return FailureFrom(ex);
            }
        }

        /// <summary>Một `mutate` đơn thao tác — phần lặp lại của đổi trạng thái /ngân sách.</summary>
        private async Task<AdsMutateResult> ExecuteSingleOperationAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, string customerId,
            MutateOperation operation, string actionName, string successMessage,
            string? externalCampaignId = null,
            CancellationToken cancellationToken = default)
        {
            // ValidateOnly is never set here, so every call through this helper is a real write.
            try
            {
                var client = _clientFactory.CreateClient(connection);
                var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.GoogleAdsService);

                // One operation per request, partial failure off.
                var request = new MutateGoogleAdsRequest { CustomerId = customerId, PartialFailure = false };
                request.MutateOperations.Add(operation);

                // Retries follow the rules of ExecuteWithRetryAsync; its final wrapped exception
                // is caught below.
                var response = await ExecuteWithRetryAsync(
                    () => service.MutateAsync(request, cancellationToken),
                    actionName, cancellationToken);

                return new AdsMutateResult
                {
                    Success = true,
                    Message = successMessage,
                    ExternalCampaignId = externalCampaignId,
                    RawResponseJson = response.ToString()
                };
            }
            catch (Exception ex)
            {
                // FailureFrom reuses the platform code stored by the retry wrapper.
                _logger.LogError(ex, "Google Ads {ActionName} thất bại trên tài khoản {CustomerId}", actionName, customerId);
                return FailureFrom(ex);
            }
        }

        /// <inheritdoc />
        public async Task<AdsMutateResult> ApplySchedulesAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, AdsScheduleApplyRequest request,
            bool validateOnly = false, CancellationToken cancellationToken = default)
        {
            // Account and campaign ids are required; either missing fails without a call.
            var customerId = GoogleAdsMapper.NormalizeCustomerId(request.ExternalAccountId);
            if (string.IsNullOrEmpty(customerId) || string.IsNullOrWhiteSpace(request.ExternalCampaignId))
                return Failure("Thiếu ID tài khoản hoặc ID chiến dịch bên Google để áp lịch quảng cáo.");

            // An empty batch succeeds without a call and echoes the campaign id.
            if (request.Operations.Count == 0)
                return new AdsMutateResult
                {
                    Success = true,
                    Message = "Không có thay đổi nào cần đẩy lên Google.",
                    ExternalCampaignId = request.ExternalCampaignId
                };

            // Parent resource for new schedule criteria, e.g. customers/123/campaigns/456.
            var campaignResource = $"customers/{customerId}/campaigns/{request.ExternalCampaignId}";
            var operations = new List<MutateOperation>();
            // Parallel to operations: the window key for each Create, null for Remove and Update,
            // so response i can be matched back to its window.
            var createdWindowKeys = new List<string?>();

            try
            {
                foreach (var op in request.Operations)
                {
                    switch (op.Kind)
                    {
                        case AdsScheduleOperationKind.Remove:
                            // Remove needs the existing criterion id; without it the whole batch
                            // fails before sending.
                            if (string.IsNullOrWhiteSpace(op.ExternalId))
                                return Failure($"Không xoá được khung giờ {op.Slot.Label} vì thiếu ID criterion bên Google. Hãy đồng bộ lại lịch từ nền tảng rồi thử lại.");
                            operations.Add(new MutateOperation
                            {
                                CampaignCriterionOperation = new CampaignCriterionOperation
                                {
                                    Remove = CriterionResource(customerId, request.ExternalCampaignId, op.ExternalId)
                                }
                            });
                            // The null keeps createdWindowKeys aligned with operations.
                            createdWindowKeys.Add(null);
                            break;

                        case AdsScheduleOperationKind.Create:
                            operations.Add(new MutateOperation
                            {
                                CampaignCriterionOperation = new CampaignCriterionOperation
                                {
                                    Create = BuildScheduleCriterion(campaignResource, op)
                                }
                            });
                            // Key under which the new criterion id is returned in
                            // ExternalScheduleIds.
                            createdWindowKeys.Add(op.Slot.WindowKey);
                            break;

                        case AdsScheduleOperationKind.Update:
                            // Update needs the existing criterion id as well.
                            if (string.IsNullOrWhiteSpace(op.ExternalId))
                                return Failure($"Không đổi được giá thầu khung giờ {op.Slot.Label} vì thiếu ID criterion bên Google. Hãy đồng bộ lại lịch từ nền tảng rồi thử lại.");
                            var updated = new global::Google.Ads.GoogleAds.V25.Resources.CampaignCriterion
                            {
                                ResourceName = CriterionResource(customerId, request.ExternalCampaignId, op.ExternalId)
                            };
                            // Only the bid modifier can be set on an update, converted from
                            // decimal to float.
                            if (op.SetBidModifier)
                                updated.BidModifier = (float)op.BidModifier!.Value;

                            // Paths come from the operation; an empty mask is refused rather than
                            // sent.
                            var updateMask = new FieldMask();
                            updateMask.Paths.AddRange(op.FieldMaskPaths);
                            if (updateMask.Paths.Count == 0)
                                return Failure($"Thao tác đổi giá thầu khung giờ {op.Slot.Label} không có field mask. Đây là lỗi lập trình, không gửi lên Google để tránh ghi sai dữ liệu.");
                            operations.Add(new MutateOperation
                            {
                                CampaignCriterionOperation = new CampaignCriterionOperation
                                {
                                    Update = updated,
                                    UpdateMask = updateMask
                                }
                            });
                            createdWindowKeys.Add(null);
                            break;

                        default:
                            return Failure($"Loại thao tác lịch quảng cáo không hỗ trợ: {op.Kind}.");
                    }
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // An ArgumentOutOfRangeException raised while building the batch becomes a failed
                // result before any call.
                return Failure($"Khung giờ không hợp lệ với Google Ads: {ex.Message}");
            }

            try
            {
                var client = _clientFactory.CreateClient(connection);
                var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.GoogleAdsService);

                var mutateRequest = new MutateGoogleAdsRequest
                {
                    CustomerId = customerId,
                    // `partial_failure = false` để Google TỰ TỪ CHỐI nguyên lô khi một
                    // thao tác lên lịch không hợp lệ, thay vì đẩy lên nửa vời.
                    PartialFailure = false,
                    ValidateOnly = validateOnly
                };
                // Removes, creates and updates go in one mutate in request order; with partial
                // failure off a rejected batch changes nothing.
                mutateRequest.MutateOperations.AddRange(operations);

                var response = await ExecuteWithRetryAsync(
                    () => service.MutateAsync(mutateRequest, cancellationToken),
                    validateOnly ? "ValidateSchedules" : "ApplySchedules", cancellationToken);

                var result = new AdsMutateResult
                {
                    Success = true,
                    ExternalCampaignId = request.ExternalCampaignId,
                    RawResponseJson = response.ToString(),
                    Message = validateOnly
                        ? $"Google đã kiểm tra và chấp nhận {operations.Count} thay đổi. Lịch trên nền tảng chưa bị sửa."
                        : $"Đã áp {operations.Count} thay đổi lịch lên Google Ads."
                };

                // Thứ tự phản hồi khớp thứ tự thao tác — đọc ID criterion vừa tạo.
                if (!validateOnly)
                {
                    // Example: operations Remove, Create, Update give keys null, k, null, so only
                    // response 1 is read and its criterion id stored under k.
                    var responses = response.MutateOperationResponses;
                    for (var i = 0; i < responses.Count && i < createdWindowKeys.Count; i++)
                    {
                        var windowKey = createdWindowKeys[i];
                        if (string.IsNullOrEmpty(windowKey)) continue;

                        var resourceName = responses[i].CampaignCriterionResult?.ResourceName;
                        // The id after the "~" in a resource such as
                        // customers/123/campaignCriteria/456~789.
                        var criterionId = ExtractCriterionId(resourceName);
                        if (!string.IsNullOrEmpty(criterionId))
                            result.ExternalScheduleIds[windowKey] = criterionId;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Logs the action, campaign and customer; the result carries the translated
                // message.
                _logger.LogError(ex, "{Action} lịch quảng cáo cho chiến dịch {CampaignId} trên tài khoản Google {CustomerId} thất bại",
                    validateOnly ? "Kiểm tra" : "Áp", request.ExternalCampaignId, customerId);
                return FailureFrom(ex);
            }
        }

        /// <summary>
        /// Dựng `CampaignCriterion` lịch quảng cáo (`ad_schedule`) cho chiến dịch.
        /// </summary>
        private static global::Google.Ads.GoogleAds.V25.Resources.CampaignCriterion BuildScheduleCriterion(
            string campaignResource, AdsScheduleOperation op)
        {
            // Day and minutes go through GoogleAdsMapper conversions; hours are copied as given.
            var criterion = new global::Google.Ads.GoogleAds.V25.Resources.CampaignCriterion
            {
                Campaign = campaignResource,
                AdSchedule = new AdScheduleInfo
                {
                    DayOfWeek = GoogleAdsMapper.ToGoogleDayOfWeek(op.Slot.DayOfWeek),
                    StartHour = op.Slot.StartHour,
                    StartMinute = GoogleAdsMapper.ToGoogleMinute(op.Slot.StartMinute),
                    EndHour = op.Slot.EndHour,
                    EndMinute = GoogleAdsMapper.ToGoogleMinute(op.Slot.EndMinute)
                }
            };
            // The bid modifier is set only when requested, and then cast from decimal to float.
            if (op.SetBidModifier)
                criterion.BidModifier = (float)op.BidModifier!.Value;
            return criterion;
        }

        /// <summary>
        /// Campaign criterion name, e.g. customers/123/campaignCriteria/456~789 for criterion 789
        /// of campaign 456.
        /// </summary>
        private static string CriterionResource(string customerId, string externalCampaignId, string criterionId)
            => $"customers/{customerId}/campaignCriteria/{externalCampaignId}~{criterionId}";

        /// <summary>
        /// Shares GoogleAdsMapper.ExtractChildIdFromResourceName with the ad id lookup in
        /// ReadMutateResponse.
        /// </summary>
        private static string? ExtractCriterionId(string? resourceName)
            => GoogleAdsMapper.ExtractChildIdFromResourceName(resourceName);

        /// <summary>Resource name tạm (ID âm) dùng trong một lần mutate cả cây chiến dịch.</summary>
        private static string TempResource(string customerId, string resourceType, int tempId)
            => $"customers/{customerId}/{resourceType}/{tempId}";

        /// <summary>
        /// Active maps to Enabled and Removed to Removed; Paused and every other status map to
        /// Paused.
        /// </summary>
        private static CampaignStatusEnum.Types.CampaignStatus ToCampaignStatus(AdsEntityStatus status) => status switch
        {
            AdsEntityStatus.Active => CampaignStatusEnum.Types.CampaignStatus.Enabled,
            AdsEntityStatus.Removed => CampaignStatusEnum.Types.CampaignStatus.Removed,
            _ => CampaignStatusEnum.Types.CampaignStatus.Paused
        };

        /// <summary>
        /// Same mapping as for campaigns, on the ad-group enum.
        /// </summary>
        private static AdGroupStatusEnum.Types.AdGroupStatus ToAdGroupStatus(AdsEntityStatus status) => status switch
        {
            AdsEntityStatus.Active => AdGroupStatusEnum.Types.AdGroupStatus.Enabled,
            AdsEntityStatus.Removed => AdGroupStatusEnum.Types.AdGroupStatus.Removed,
            _ => AdGroupStatusEnum.Types.AdGroupStatus.Paused
        };

        /// <summary>
        /// Same mapping again, on the ad-group-ad enum.
        /// </summary>
        private static AdGroupAdStatusEnum.Types.AdGroupAdStatus ToAdGroupAdStatus(AdsEntityStatus status) => status switch
        {
            AdsEntityStatus.Active => AdGroupAdStatusEnum.Types.AdGroupAdStatus.Enabled,
            AdsEntityStatus.Removed => AdGroupAdStatusEnum.Types.AdGroupAdStatus.Removed,
            _ => AdGroupAdStatusEnum.Types.AdGroupAdStatus.Paused
        };

        /// <summary>
        /// Đọc kiểu khớp từ cách viết từ khoá: `[exact]` là khớp chính xác, `"phrase"` là
        /// khớp cụm từ; không có dấu thì mặc định khớp cụm từ.
        /// </summary>
        private static (string Text, KeywordMatchTypeEnum.Types.KeywordMatchType MatchType) ParseKeyword(string keyword)
        {
            // Only the outer brackets or quotes are removed, then the inner text is trimmed: "[
            // shoes ]" gives "shoes" Exact, "\"red shoes\"" gives Phrase, and plain "shoes" also
            // gives Phrase.
            var trimmed = keyword.Trim();
            if (trimmed.Length >= 2 && trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                return (trimmed[1..^1].Trim(), KeywordMatchTypeEnum.Types.KeywordMatchType.Exact);
            if (trimmed.Length >= 2 && trimmed.StartsWith('"') && trimmed.EndsWith('"'))
                return (trimmed[1..^1].Trim(), KeywordMatchTypeEnum.Types.KeywordMatchType.Phrase);
            return (trimmed, KeywordMatchTypeEnum.Types.KeywordMatchType.Phrase);
        }

        /// <summary>
        /// Khoá tạm của một quảng cáo trong yêu cầu đẩy: tên nhóm + headline đầu tiên.
        /// </summary>
        private static string BuildAdKey(string groupName, AdsCreativePublishRequest creative)
        {
            // First non-blank headline, trimmed, or a fixed placeholder when there is none: group
            // "Shoes" with headline " Buy now " gives "Shoes|Buy now".
            var firstHeadline = creative.Headlines.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? "quang-cao";
            return $"{groupName}|{firstHeadline}";
        }

        /// <summary>
        /// Trims each value, drops null and blank ones, and keeps the first spelling of
        /// case-insensitive duplicates in input order: " Shoes", "shoes", "" gives one item,
        /// "Shoes". A null sequence gives an empty list.
        /// </summary>
        private static List<string> Distinct(IEnumerable<string>? values)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var value in values ?? [])
            {
                var trimmed = (value ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(trimmed) && seen.Add(trimmed))
                    result.Add(trimmed);
            }

            return result;
        }

        /// <summary>
        /// Trims first, then cuts to maxLength characters; null becomes the empty string.
        /// </summary>
        private static string Shorten(string value, int maxLength)
        {
            var trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
        }

        /// <summary>
        /// Failure for local checks; no platform code is set.
        /// </summary>
        private static AdsMutateResult Failure(string message)
            => new() { Success = false, Message = message };

        /// <summary>
        /// Message is ex.Message, which for an exception from ExecuteWithRetryAsync is already
        /// translated. The code comes from Data when the wrapper stored one, otherwise from
        /// DescribeGoogleError, and an empty code becomes null.
        /// </summary>
        private static AdsMutateResult FailureFrom(Exception ex)
        {
            // Ưu tiên mã lỗi đã gắn sẵn ở `ExecuteWithRetryAsync`.
            var platformCode = ex.Data["PlatformErrorCode"] as string;
            if (string.IsNullOrEmpty(platformCode))
            {
                var (_, code) = DescribeGoogleError(ex);
                platformCode = code;
            }

            return new AdsMutateResult
            {
                Success = false,
                Message = ex.Message,
                PlatformErrorCode = string.IsNullOrEmpty(platformCode) ? null : platformCode
            };
        }

        /// <summary>
        /// Chạy một truy vấn GAQL trên `GoogleAdsService.Search` và gom mọi trang kết quả
        /// thành `List`.
        /// </summary>
        private async Task<List<GoogleAdsRow>> SearchAsync(
            GoogleAdsClient client, string customerId, string query, CancellationToken cancellationToken)
        {
            // The whole paging loop runs inside the retried lambda, so a transient failure mid-way
            // starts again from the first page with a fresh list; a partly read result is never
            // returned.
            var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.GoogleAdsService);

            return await ExecuteWithRetryAsync(async () =>
            {
                var rows = new List<GoogleAdsRow>();
                var request = new SearchGoogleAdsRequest { CustomerId = customerId, Query = query };
                var responses = service.SearchAsync(request);
                await foreach (var row in responses.WithCancellation(cancellationToken))
                    rows.Add(row);
                return rows;
            }, "Search", cancellationToken);
        }

        /// <summary>
        /// Chạy truy vấn GAQL dạng luồng (SearchStream) và gom kết quả thành `List`.
        /// </summary>
        private async Task<List<GoogleAdsRow>> SearchStreamAsync(
            GoogleAdsClient client, string customerId, string query, CancellationToken cancellationToken)
        {
            // Each stream response's Results are appended in arrival order; a retry starts a new
            // list, as in SearchAsync.
            var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.GoogleAdsService);

            return await ExecuteWithRetryAsync(async () =>
            {
                var rows = new List<GoogleAdsRow>();
                var request = new SearchGoogleAdsStreamRequest { CustomerId = customerId, Query = query };
                await service.SearchStreamAsync(request, response => rows.AddRange(response.Results));
                return rows;
            }, "SearchStream", cancellationToken);
        }

        /// <summary>
        /// Thực thi một lời gọi Google Ads API, thử lại có giới hạn (exponential backoff)
        /// với lỗi tạm thời. Lỗi cuối cùng được bọc trong <see cref="InvalidOperationException"/>
        /// mang thông điệp đã dịch và mã lỗi nền tảng.
        /// </summary>
        private async Task<T> ExecuteWithRetryAsync<T>(
            Func<Task<T>> action, string actionName, CancellationToken cancellationToken)
        {
            // Counts attempts: attempt is 1 on the first call and the retry filter compares it
            // with MaxRetryAttempts.
            var attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    // A success on any attempt returns immediately.
                    return await action();
                }
                catch (Exception ex) when (attempt < MaxRetryAttempts && IsTransient(ex))
                {
                    // Delay is 2^attempt seconds: 2 s after the first failure and 4 s after the
                    // second.
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    _logger.LogWarning(ex, "Google Ads {ActionName} lỗi tạm thời (lần {Attempt}/{Max}), chờ {Delay}s rồi thử lại",
                        actionName, attempt, MaxRetryAttempts, delay.TotalSeconds);
                    // A cancellation during this wait throws from inside the catch block, so it
                    // leaves the method unwrapped rather than through the catch below.
                    await Task.Delay(delay, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Non-transient errors, and a transient one on the last attempt, land here.
                    var (message, platformCode) = DescribeGoogleError(ex);

                    var wrapped = new InvalidOperationException(message, ex);
                    // Stored as an empty string when there is no code; DescribeGoogleError and
                    // FailureFrom treat blank as no code.
                    wrapped.Data["PlatformErrorCode"] = platformCode ?? string.Empty;
                    wrapped.Data["Action"] = actionName;
                    throw wrapped;
                }
            }
        }

        /// <summary>
        /// Lỗi tạm thời đáng thử lại: mã gRPC tạm thời, vượt hạn mức, lỗi mạng hoặc hết thời gian chờ.
        /// </summary>
        private static bool IsTransient(Exception ex)
        {
            // These gRPC status codes are treated as retryable whatever their detail text.
            if (ex is Grpc.Core.RpcException rpcEx
                && rpcEx.StatusCode is Grpc.Core.StatusCode.Unavailable
                    or Grpc.Core.StatusCode.Internal
                    or Grpc.Core.StatusCode.ResourceExhausted
                    or Grpc.Core.StatusCode.DeadlineExceeded
                    or Grpc.Core.StatusCode.Aborted)
                return true;

            // ToString includes inner exceptions, so quota markers nested anywhere in the chain
            // are found; HttpRequestException and TaskCanceledException also count, which covers
            // timeouts.
            var text = ex.ToString();
            return text.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase)
                || text.Contains("RATE_EXCEEDED", StringComparison.OrdinalIgnoreCase)
                || text.Contains("RESOURCE_TEMPORARILY_EXHAUSTED", StringComparison.OrdinalIgnoreCase)
                || ex is HttpRequestException
                || ex is TaskCanceledException;
        }

        /// <summary>
        /// Trích xuất thông tin lỗi từ ngoại lệ Google Ads API (GoogleAdsException / RpcException)
        /// thành thông điệp tiếng Việt dễ đọc kèm mã lỗi nền tảng.
        /// </summary>
        private static (string Message, string? PlatformErrorCode) DescribeGoogleError(Exception ex)
        {
            // Ngoại lệ đã được bọc và dịch ở `ExecuteWithRetryAsync` thì giữ nguyên.
            if (ex.Data.Contains("PlatformErrorCode"))
            {
                // The wrapper's message and code are reused as they are, so nothing is translated
                // twice.
                var existingCode = ex.Data["PlatformErrorCode"] as string;
                return (ex.Message, string.IsNullOrWhiteSpace(existingCode) ? null : existingCode);
            }

            if (ex is GoogleAdsException googleAdsEx)
            {
                var failure = googleAdsEx.Failure;
                // Only the first error of the failure is used; any further ones are not reported.
                var first = failure?.Errors?.FirstOrDefault();
                var rawCode = first?.ErrorCode?.ToString();
                var rawMessage = first?.Message;
                // Field path names are joined with dots, so elements a, b and c give "a.b.c",
                // appended to the message.
                var locationPath = first?.Location?.FieldPathElements is { Count: > 0 } path
                    ? string.Join(".", path.Select(p => p.FieldName))
                    : null;

                // TranslateApiError picks the message; NormalizeErrorCode shapes the code stored
                // with it.
                var friendly = TranslateApiError(rawCode, rawMessage);
                if (!string.IsNullOrEmpty(locationPath))
                    friendly += $" (trường: {locationPath})";

                return (friendly, NormalizeErrorCode(rawCode));
            }

            if (ex is Grpc.Core.RpcException rpcEx)
            {
                // Plain gRPC errors report the status code name as the platform code.
                return ($"Không gọi được Google Ads API: {rpcEx.Status.Detail} (gRPC {rpcEx.StatusCode}).", rpcEx.StatusCode.ToString());
            }

            // Any other exception keeps its own message and has no code.
            return ($"Lỗi khi gọi Google Ads: {ex.Message}", null);
        }

        /// <summary>
        /// Làm gọn mã lỗi thô: bỏ xuống dòng và dấu nháy, cắt tối đa 250 ký tự.
        /// </summary>
        private static string? NormalizeErrorCode(string? rawCode)
        {
            // Blank codes become null so callers can test for absence.
            if (string.IsNullOrWhiteSpace(rawCode))
                return null;

            // Line breaks become spaces, quotes are removed, and anything beyond 250 characters is
            // cut.
            var normalized = rawCode.Replace("\n", " ").Replace("\r", " ").Replace("\"", string.Empty).Trim();
            return normalized.Length <= 250 ? normalized : normalized[..250];
        }

        private static string TranslateApiError(string? rawCode, string? googleMessage)
        {
            // Checks run in order and the first match wins; these first ones are case-sensitive
            // substring tests on the raw code.
            var code = rawCode ?? string.Empty;

            if (code.Contains("USER_PERMISSION_DENIED"))
                return "Tài khoản không có quyền truy cập tài khoản quảng cáo này. Kiểm tra theo thứ tự: (1) nếu ID tài khoản quản lý (login-customer-id) đang để trống mà tài khoản cần đọc nằm dưới một MCC thì phải điền ID của MCC đó; (2) nếu đã điền thì tài khoản quảng cáo phải nằm trực tiếp dưới đúng MCC đó; (3) tài khoản Google đã cấp quyền OAuth phải có quyền trong MCC (mức Đọc là đủ).";
            if (code.Contains("DEVELOPER_TOKEN_NOT_APPROVED"))
                return "Developer token đang ở mức Test nên chỉ gọi được vào tài khoản test của Google. Xin nâng cấp lên Basic để dùng với tài khoản thật.";
            if (code.Contains("DEVELOPER_TOKEN_PROHIBITED") || code.Contains("INVALID_DEVELOPER_TOKEN"))
                return "Developer token không hợp lệ. Đối chiếu lại với API Center của tài khoản quản lý.";
            if (code.Contains("CUSTOMER_NOT_ENABLED"))
                return "Tài khoản quảng cáo chưa được kích hoạt (thường là chưa khai báo thanh toán).";
            if (code.Contains("NOT_ADS_USER"))
                return "Tài khoản Google đã cấp quyền không phải là người dùng Google Ads.";
            if (code.Contains("AuthenticationError"))
                return "Xác thực thất bại. Thử bấm \"Cấp quyền\" để lấy lại refresh token.";
            if (code.Contains("QueryError"))
                return $"Câu truy vấn gửi lên Google không hợp lệ: {googleMessage}";
            if (code.Contains("QuotaError"))
            {
                return "Đã vượt giới hạn số lần gọi API của Google. Thử lại sau ít phút.";
            }

            // Underscores are removed before the case-insensitive tests below, so
            // "AD_SCHEDULE_TIME_INTERVALS_OVERLAP" becomes "ADSCHEDULETIMEINTERVALSOVERLAP" and
            // matches "AdScheduleTimeIntervalsOverlap".
            var normalized = code.Replace("_", string.Empty);
            if (normalized.Contains("AdScheduleTimeIntervalsOverlap", StringComparison.OrdinalIgnoreCase))
                return "Google từ chối vì có hai khung giờ chồng lên nhau trong cùng một thứ. Hãy sửa lại để các khung giờ không giao nhau rồi đẩy lại.";
            if (normalized.Contains("AdScheduleInvalidTimeInterval", StringComparison.OrdinalIgnoreCase))
                return "Khung giờ không hợp lệ: giờ kết thúc phải sau giờ bắt đầu, và phút chỉ được là 0, 15, 30 hoặc 45.";
            if (normalized.Contains("AdScheduleExceededIntervalsPerDayLimit", StringComparison.OrdinalIgnoreCase))
                return "Vượt số khung giờ tối đa Google cho phép trong một ngày. Hãy gộp các khung giờ liền nhau lại.";
            if (normalized.Contains("AdScheduleIntervalCannotSpanMultipleDays", StringComparison.OrdinalIgnoreCase))
                return "Một khung giờ không được vắt qua hai ngày. Hãy tách thành hai khung ở hai thứ khác nhau.";
            if (normalized.Contains("AdScheduleCriterionIdMismatchingFields", StringComparison.OrdinalIgnoreCase))
                return "Không sửa được thứ/giờ của khung giờ đã tồn tại — Google chỉ cho xoá rồi tạo lại. Hãy đồng bộ lại lịch từ nền tảng rồi đẩy lại.";
            if (normalized.Contains("CannotAddExistingField", StringComparison.OrdinalIgnoreCase))
                return "Khung giờ này đã tồn tại trên nền tảng. Hãy đồng bộ lại lịch từ nền tảng rồi đẩy lại.";
            // Broadest test of the group, so it comes last: any remaining code mentioning a bid
            // modifier.
            if (normalized.Contains("BidModifier", StringComparison.OrdinalIgnoreCase))
                return $"Google từ chối % điều chỉnh giá thầu (hệ số phải trong khoảng 0,1–10,0): {googleMessage}";

            // Unmatched codes fall back to Google's own message, then to the code, then to a
            // generic phrase.
            if (!string.IsNullOrEmpty(googleMessage))
                return $"Google Ads trả về lỗi: {googleMessage}";
            return $"Google Ads trả về lỗi: {(string.IsNullOrEmpty(code) ? "không rõ nguyên nhân" : code)}";
        }

        /// <summary>
        /// Đoán các trường thông tin kết nối cần kiểm tra lại dựa vào mã lỗi của Google.
        /// </summary>
        private static List<string> GuessMissingFieldsFromError(string? code)
        {
            // More than one field can apply, e.g. a code with both USER_PERMISSION_DENIED and
            // DEVELOPER_TOKEN yields two; a null code gives an empty list.
            var fields = new List<string>();
            if (string.IsNullOrEmpty(code))
                return fields;

            if (code.Contains("USER_PERMISSION_DENIED"))
                fields.Add("LoginCustomerId");
            if (code.Contains("DEVELOPER_TOKEN") || code.Contains("DeveloperToken"))
                fields.Add("DeveloperToken");
            if (code.Contains("AuthenticationError"))
                fields.Add("RefreshToken");

            return fields;
        }

        /// <inheritdoc />
        public async Task<List<AdsAdDto>> FetchAdsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, string externalAccountId,
            string? externalCampaignId = null, string? externalGroupId = null,
            CancellationToken cancellationToken = default)
        {
            var client = _clientFactory.CreateClient(connection);
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);

            var query = AdGroupAdGaql;
            // A group filter takes precedence over a campaign filter; with neither the whole
            // account is read.
            if (!string.IsNullOrWhiteSpace(externalGroupId))
                query = GoogleAdsGaql.AdGroupAdsByGroupFilter(query, externalGroupId);
            else if (!string.IsNullOrWhiteSpace(externalCampaignId))
                query = GoogleAdsGaql.AdGroupAdsByCampaignFilter(query, externalCampaignId);

            var rows = await SearchAsync(client, customerId, query, cancellationToken);
            var result = new List<AdsAdDto>();
            foreach (var row in rows)
            {
                var adGroupAd = row.AdGroupAd;
                var ad = adGroupAd?.Ad;
                // Rows without an ad or with a zero or absent id are skipped.
                if (ad is null || !ad.HasId || ad.Id == 0) continue;

                // The group id falls back to the ad-group-ad's resource name; approval and review
                // status are null when there is no policy summary; FinalUrl is the first non-blank
                // URL.
                result.Add(new AdsAdDto
                {
                    ExternalId = ad.Id.ToString(),
                    ExternalGroupId = row.AdGroup is not null
                        ? row.AdGroup.Id.ToString()
                        : GoogleAdsMapper.ExtractIdFromResourceName(adGroupAd!.AdGroup),
                    ExternalCampaignId = row.Campaign is not null ? row.Campaign.Id.ToString() : string.Empty,
                    Name = BuildAdDisplayName(ad),
                    AdType = GoogleAdsMapper.ToPlatformEnumName(ad.Type.ToString()),
                    Status = GoogleAdsMapper.ToEntityStatus(adGroupAd!.Status.ToString()),
                    ApprovalStatus = adGroupAd.PolicySummary is not null
                        ? GoogleAdsMapper.ToPlatformEnumName(adGroupAd.PolicySummary.ApprovalStatus.ToString())
                        : null,
                    ReviewStatus = adGroupAd.PolicySummary is not null
                        ? GoogleAdsMapper.ToPlatformEnumName(adGroupAd.PolicySummary.ReviewStatus.ToString())
                        : null,
                    FinalUrl = ad.FinalUrls?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
                    RawResponseJson = row.ToString()
                });
            }

            return result;
        }

        /// <summary>
        /// Tên hiển thị của quảng cáo: tên đặt trên Google nếu có, nếu không thì headline
        /// đầu tiên của responsive search ad (tối đa 120 ký tự), cuối cùng là "Quảng cáo #{id}".
        /// </summary>
        private static string BuildAdDisplayName(global::Google.Ads.GoogleAds.V25.Resources.Ad ad)
        {
            // The ad's own name wins when set and not blank.
            if (ad.HasName && !string.IsNullOrWhiteSpace(ad.Name))
                return ad.Name.Trim();

            // Otherwise the first headline with text, shortened to 120 characters; with neither, a
            // label built from the ad id.
            var firstHeadline = ad.ResponsiveSearchAd?.Headlines
                ?.FirstOrDefault(x => x is not null && x.HasText && !string.IsNullOrWhiteSpace(x.Text));
            if (firstHeadline is not null)
                return Shorten(firstHeadline.Text, 120);

            return $"Quảng cáo #{ad.Id}";
        }

        /// <inheritdoc />
        public async Task<List<AdsKeywordDto>> FetchKeywordsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, string externalAccountId,
            string? externalCampaignId = null, string? externalGroupId = null,
            CancellationToken cancellationToken = default)
        {
            var client = _clientFactory.CreateClient(connection);
            var customerId = GoogleAdsMapper.NormalizeCustomerId(externalAccountId);
            var results = new List<AdsKeywordDto>();

            // Từ khoá cấp nhóm quảng cáo (thường + phủ định).
            var adGroupQuery = AdGroupKeywordGaql;
            // Group filter first, then campaign filter, as in FetchAdsAsync.
            if (!string.IsNullOrWhiteSpace(externalGroupId))
                adGroupQuery = GoogleAdsGaql.AdGroupKeywordsByGroupFilter(adGroupQuery, externalGroupId);
            else if (!string.IsNullOrWhiteSpace(externalCampaignId))
                adGroupQuery = GoogleAdsGaql.AdGroupKeywordsByCampaignFilter(adGroupQuery, externalCampaignId);

            // Group-level keywords are read first, so they come before campaign-level ones in the
            // result.
            var adGroupRows = await SearchAsync(client, customerId, adGroupQuery, cancellationToken);
            results.AddRange(MapAdGroupKeywords(adGroupRows, customerId));

            // Từ khoá phủ định cấp chiến dịch — chỉ khi không lọc theo nhóm.
            if (string.IsNullOrWhiteSpace(externalGroupId))
            {
                // Campaign-level negatives are read only when no group filter was given, since
                // they belong to no group.
                var campaignQuery = string.IsNullOrWhiteSpace(externalCampaignId)
                    ? CampaignKeywordGaql
                    : GoogleAdsGaql.CampaignKeywordsByCampaignFilter(CampaignKeywordGaql, externalCampaignId);
                var campaignRows = await SearchAsync(client, customerId, campaignQuery, cancellationToken);
                results.AddRange(MapCampaignKeywords(campaignRows, customerId));
            }

            // Either query failing throws; no partial list is returned.
            return results;
        }

        /// <summary>
        /// Chuyển các dòng `FROM ad_group_criterion` thành từ khoá cấp nhóm.
        /// </summary>
        private List<AdsKeywordDto> MapAdGroupKeywords(List<GoogleAdsRow> rows, string customerId)
        {
            var result = new List<AdsKeywordDto>();
            foreach (var row in rows)
            {
                var criterion = row.AdGroupCriterion;
                var keyword = criterion?.Keyword;
                // Criteria without keyword text are skipped.
                if (keyword is null || !keyword.HasText || string.IsNullOrWhiteSpace(keyword.Text)) continue;

                // An unknown match type is logged and the row skipped, so one odd keyword does not
                // fail the fetch.
                var matchType = GoogleAdsMapper.ToKeywordMatchType(keyword.MatchType.ToString());
                if (matchType is null)
                {
                    _logger.LogWarning("Bỏ qua từ khoá criterion {CriterionId} của tài khoản Google {CustomerId}: kiểu khớp {MatchType} không nhận dạng được",
                        criterion?.CriterionId ?? 0, customerId, keyword.MatchType);
                    continue;
                }

                // IsNegative is true only when the flag is present and set; bid and quality score
                // are null when Google omits them.
                result.Add(new AdsKeywordDto
                {
                    ExternalId = criterion!.HasCriterionId ? criterion.CriterionId.ToString() : string.Empty,
                    ExternalCampaignId = row.Campaign is not null ? row.Campaign.Id.ToString() : string.Empty,
                    ExternalGroupId = row.AdGroup is not null
                        ? row.AdGroup.Id.ToString()
                        : GoogleAdsMapper.ExtractIdFromResourceName(criterion.AdGroup),
                    Level = AdsEntityLevel.Group,
                    IsNegative = criterion.HasNegative && criterion.Negative,
                    Text = keyword.Text.Trim(),
                    MatchType = matchType.Value,
                    CpcBid = criterion.HasCpcBidMicros ? GoogleAdsMapper.FromMicros(criterion.CpcBidMicros) : null,
                    CurrencyCode = row.Customer?.CurrencyCode,
                    Status = GoogleAdsMapper.ToEntityStatus(criterion.Status.ToString()),
                    ApprovalStatus = GoogleAdsMapper.ToPlatformEnumName(criterion.ApprovalStatus.ToString()),
                    QualityScore = criterion.QualityInfo is not null && criterion.QualityInfo.HasQualityScore
                        ? criterion.QualityInfo.QualityScore
                        : null,
                    RawResponseJson = row.ToString()
                });
            }

            return result;
        }

        /// <summary>
        /// Chuyển các dòng `FROM campaign_criterion` thành từ khoá phủ định cấp chiến dịch;
        /// bỏ qua dòng không phải phủ định.
        /// </summary>
        private List<AdsKeywordDto> MapCampaignKeywords(List<GoogleAdsRow> rows, string customerId)
        {
            var result = new List<AdsKeywordDto>();
            foreach (var row in rows)
            {
                var criterion = row.CampaignCriterion;
                var keyword = criterion?.Keyword;
                if (keyword is null || !keyword.HasText || string.IsNullOrWhiteSpace(keyword.Text)) continue;
                // Only negative criteria are kept at campaign level.
                if (!criterion!.HasNegative || !criterion.Negative) continue;

                var matchType = GoogleAdsMapper.ToKeywordMatchType(keyword.MatchType.ToString());
                if (matchType is null)
                {
                    _logger.LogWarning("Bỏ qua từ khoá phủ định cấp chiến dịch criterion {CriterionId} của tài khoản Google {CustomerId}: kiểu khớp {MatchType} không nhận dạng được",
                        criterion.HasCriterionId ? criterion.CriterionId : 0, customerId, keyword.MatchType);
                    continue;
                }

                // Campaign-level entries have no group, bid, quality score or approval status.
                result.Add(new AdsKeywordDto
                {
                    ExternalId = criterion.HasCriterionId ? criterion.CriterionId.ToString() : string.Empty,
                    ExternalCampaignId = row.Campaign is not null ? row.Campaign.Id.ToString() : GoogleAdsMapper.ExtractIdFromResourceName(criterion.Campaign),
                    ExternalGroupId = null,
                    Level = AdsEntityLevel.Campaign,
                    IsNegative = true,
                    Text = keyword.Text.Trim(),
                    MatchType = matchType.Value,
                    CpcBid = null,
                    QualityScore = null,
                    ApprovalStatus = null,
                    Status = GoogleAdsMapper.ToEntityStatus(criterion.Status.ToString()),
                    RawResponseJson = row.ToString()
                });
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<AdsMutateResult> ApplyKeywordsAsync(
            Lada.Framework.Data.Domains.Ads.AdsConnection connection, AdsKeywordApplyRequest request,
            bool validateOnly = false, CancellationToken cancellationToken = default)
        {
            // Account and campaign ids are required; either missing fails without a call.
            var customerId = GoogleAdsMapper.NormalizeCustomerId(request.ExternalAccountId);
            if (string.IsNullOrEmpty(customerId) || string.IsNullOrWhiteSpace(request.ExternalCampaignId))
                return Failure("Thiếu ID tài khoản hoặc ID chiến dịch bên Google để áp từ khoá.");

            // A blank group id makes this a campaign-level batch, which changes both the operation
            // builder and the result type read below.
            var isCampaignLevel = string.IsNullOrWhiteSpace(request.ExternalGroupId);

            // An empty batch succeeds without a call and echoes the campaign id.
            if (request.Operations.Count == 0)
                return new AdsMutateResult
                {
                    Success = true,
                    Message = "Không có thay đổi nào cần đẩy lên Google.",
                    ExternalCampaignId = request.ExternalCampaignId
                };

            // Mọi thao tác trong lô phải cùng một cấp với lô.
            var misplaced = request.Operations.FirstOrDefault(op => (op.Keyword.Level == AdsEntityLevel.Campaign) != isCampaignLevel);
            // Every operation's keyword level has to match the batch level; one mismatch fails the
            // whole batch before sending.
            if (misplaced is not null)
            {
                return Failure(
                    $"Lô từ khoá trộn lẫn hai cấp: {misplaced.Keyword.Label} là cấp {(misplaced.Keyword.Level == AdsEntityLevel.Campaign ? "chiến dịch" : "nhóm")} " +
                    $"nhưng lô này đang áp cho cấp {(isCampaignLevel ? "chiến dịch" : "nhóm")}. " +
                    "Đây là lỗi lập trình, không gửi lên Google để tránh sửa sai phạm vi.");
            }

            // Campaign level accepts negative keywords only.
            if (isCampaignLevel)
            {
                var illegal = request.Operations.FirstOrDefault(op => !op.Keyword.IsNegative);
                if (illegal is not null)
                    return Failure(
                        $"{illegal.Keyword.Label} là từ khoá thường nên phải thuộc một nhóm quảng cáo. Cấp chiến dịch chỉ nhận từ khoá phủ định.");
            }

            // createdKeys is parallel to operations: IdentityKey for creates, null otherwise.
            var operations = new List<MutateOperation>();
            var createdKeys = new List<string?>();
            try
            {
                foreach (var op in request.Operations)
                {
                    // Both builders return null with an error message instead of throwing for
                    // operations they cannot build.
                    var mutate = isCampaignLevel
                        ? BuildCampaignKeywordOperation(customerId, request, op, out var campaignError)
                        : BuildAdGroupKeywordOperation(customerId, request, op, out campaignError);
                    // The first unbuildable operation fails the whole batch before any call.
                    if (mutate is null)
                        return Failure(campaignError!);

                    operations.Add(mutate);
                    // The null placeholder keeps indexes aligned with operations.
                    createdKeys.Add(op.Kind == AdsKeywordOperationKind.Create ? op.IdentityKey : null);
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                return Failure($"Từ khoá không hợp lệ với Google Ads: {ex.Message}");
            }

            try
            {
                var client = _clientFactory.CreateClient(connection);
                var service = client.GetService(global::Google.Ads.GoogleAds.Services.V25.GoogleAdsService);

                var mutateRequest = new MutateGoogleAdsRequest
                {
                    CustomerId = customerId,
                    // `partial_failure = false` để Google tự từ chối nguyên cả lô khi
                    // có một từ khoá lỗi, thay vì đẩy lên nửa vời.
                    PartialFailure = false,
                    ValidateOnly = validateOnly
                };
                // One mutate, partial failure off, so a single bad keyword rejects the batch.
                mutateRequest.MutateOperations.AddRange(operations);

                var response = await ExecuteWithRetryAsync(
                    () => service.MutateAsync(mutateRequest, cancellationToken),
                    validateOnly ? "ValidateKeywords" : "ApplyKeywords", cancellationToken);

                var result = new AdsMutateResult
                {
                    Success = true,
                    ExternalCampaignId = request.ExternalCampaignId,
                    RawResponseJson = response.ToString(),
                    Message = validateOnly
                        ? $"Google đã kiểm tra và chấp nhận {operations.Count} thay đổi. Từ khoá trên nền tảng chưa bị sửa."
                        : $"Đã áp {operations.Count} thay đổi từ khoá lên Google Ads."
                };

                if (!validateOnly)
                {
                    var responses = response.MutateOperationResponses;
                    // Same index matching as schedules: only Create positions are read, and the
                    // result type follows the batch level.
                    for (var i = 0; i < responses.Count && i < createdKeys.Count; i++)
                    {
                        var key = createdKeys[i];
                        if (string.IsNullOrEmpty(key)) continue;

                        var resourceName = isCampaignLevel
                            ? responses[i].CampaignCriterionResult?.ResourceName
                            : responses[i].AdGroupCriterionResult?.ResourceName;
                        // The id after the "~" in the created criterion's resource name.
                        var criterionId = ExtractCriterionId(resourceName);
                        if (!string.IsNullOrEmpty(criterionId))
                            result.ExternalKeywordIds[key] = criterionId;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Logs the action, level, campaign and customer; the result carries the translated
                // message.
                _logger.LogError(ex, "{Action} từ khoá cấp {Level} cho chiến dịch {CampaignId} trên tài khoản Google {CustomerId} thất bại",
                    validateOnly ? "Kiểm tra" : "Áp", isCampaignLevel ? "chiến dịch" : "nhóm", request.ExternalCampaignId, customerId);
                return FailureFrom(ex);
            }
        }

        /// <summary>
        /// Dựng thao tác tác động trên <c>ad_group_criterion</c> — từ khoá cấp nhóm quảng cáo.
        /// </summary>
        private static MutateOperation? BuildAdGroupKeywordOperation(string customerId, AdsKeywordApplyRequest request, AdsKeywordOperation op, out string? error)
        {
            // Set before each return so the caller can rely on error being non-null only when null
            // is returned.
            error = null;
            // Not null here because ApplyKeywordsAsync calls this builder only when the group id
            // is present.
            var externalGroupId = request.ExternalGroupId!;
            switch (op.Kind)
            {
                case AdsKeywordOperationKind.Remove:
                    if (string.IsNullOrWhiteSpace(op.ExternalId))
                    {
                        error = $"Không xoá được {op.Keyword.Label} vì thiếu ID criterion bên Google. Hãy đồng bộ lại từ khoá từ nền tảng rồi thử lại.";
                        return null;
                    }
                    // Removal by resource name only, e.g. customers/123/adGroupCriteria/456~789.
                    return new MutateOperation
                    {
                        AdGroupCriterionOperation = new AdGroupCriterionOperation
                        {
                            Remove = AdGroupCriterionResource(customerId, externalGroupId, op.ExternalId)
                        }
                    };

                case AdsKeywordOperationKind.Create:
                    // Text is trimmed and the match type converted by ToGoogleKeywordMatchType.
                    var created = new AdGroupCriterion
                    {
                        AdGroup = $"customers/{customerId}/adGroups/{externalGroupId}",
                        Status = global::Google.Ads.GoogleAds.V25.Enums.AdGroupCriterionStatusEnum.Types.AdGroupCriterionStatus.Enabled,
                        Keyword = new KeywordInfo
                        {
                            Text = op.Keyword.Text.Trim(),
                            MatchType = GoogleAdsMapper.ToGoogleKeywordMatchType(op.Keyword.MatchType)
                        }
                    };
                    // A negative keyword is created without a bid even when SetCpcBid is true.
                    if (op.Keyword.IsNegative)
                        created.Negative = true;
                    else if (op.SetCpcBid)
                        created.CpcBidMicros = GoogleAdsMapper.ToMicros(op.CpcBid!.Value);
                    return new MutateOperation { AdGroupCriterionOperation = new AdGroupCriterionOperation { Create = created } };

                case AdsKeywordOperationKind.Update:
                    if (string.IsNullOrWhiteSpace(op.ExternalId))
                    {
                        error = $"Không đổi được giá thầu {op.Keyword.Label} vì thiếu ID criterion bên Google. Hãy đồng bộ lại từ khoá từ nền tảng rồi thử lại.";
                        return null;
                    }
                    // Negative keywords have no bid, so an update on one is refused.
                    if (op.Keyword.IsNegative)
                    {
                        error = $"{op.Keyword.Label} là từ khoá phủ định nên không có giá thầu để đổi. Đây là lỗi lập trình, không gửi lên Google.";
                        return null;
                    }
                    // Only the bid can be set on an update, and only when requested.
                    var updated = new AdGroupCriterion { ResourceName = AdGroupCriterionResource(customerId, externalGroupId, op.ExternalId) };
                    if (op.SetCpcBid)
                        updated.CpcBidMicros = GoogleAdsMapper.ToMicros(op.CpcBid!.Value);
                    var updateMask = new FieldMask();
                    updateMask.Paths.AddRange(op.FieldMaskPaths);
                    // An empty mask is refused rather than sent.
                    if (updateMask.Paths.Count == 0)
                    {
                        error = $"Thao tác đổi giá thầu {op.Keyword.Label} không có field mask. Đây là lỗi lập trình, không gửi lên Google để tránh ghi sai dữ liệu.";
                        return null;
                    }

                    return new MutateOperation
                    {
                        AdGroupCriterionOperation = new AdGroupCriterionOperation { Update = updated, UpdateMask = updateMask }
                    };

                default:
                    error = $"Loại thao tác từ khoá không hỗ trợ: {op.Kind}.";
                    return null;
            }
        }

        /// <summary>
        /// Dựng thao tác tác động trên <c>campaign_criterion</c> — từ khoá phủ định cấp chiến dịch.
        /// Không hỗ trợ `Update`: phải xoá rồi thêm lại.
        /// </summary>
        private static MutateOperation? BuildCampaignKeywordOperation(string customerId, AdsKeywordApplyRequest request, AdsKeywordOperation op, out string? error)
        {
            // Campaign id comes from the request; ApplyKeywordsAsync has already checked it is
            // present.
            error = null;
            var externalCampaignId = request.ExternalCampaignId;
            switch (op.Kind)
            {
                case AdsKeywordOperationKind.Remove:
                    if (string.IsNullOrWhiteSpace(op.ExternalId))
                    {
                        error = $"Không xoá được {op.Keyword.Label} vì thiếu ID criterion bên Google. Hãy đồng bộ lại từ khoá từ nền tảng rồi thử lại.";
                        return null;
                    }
                    return new MutateOperation
                    {
                        CampaignCriterionOperation = new CampaignCriterionOperation
                        {
                            Remove = CriterionResource(customerId, externalCampaignId, op.ExternalId)
                        }
                    };

                case AdsKeywordOperationKind.Create:
                    return new MutateOperation
                    {
                        CampaignCriterionOperation = new CampaignCriterionOperation
                        {
                            Create = new global::Google.Ads.GoogleAds.V25.Resources.CampaignCriterion
                            {
                                // Every campaign-level create is a negative keyword;
                                // ApplyKeywordsAsync has already refused positive ones.
                                Campaign = $"customers/{customerId}/campaigns/{externalCampaignId}",
                                Negative = true,
                                Keyword = new KeywordInfo
                                {
                                    Text = op.Keyword.Text.Trim(),
                                    MatchType = GoogleAdsMapper.ToGoogleKeywordMatchType(op.Keyword.MatchType)
                                }
                            }
                        }
                    };

                // Campaign-level updates are always refused; removing and creating again is the
                // only way to change one.
                case AdsKeywordOperationKind.Update:
                    error = $"{op.Keyword.Label} là từ khoá phủ định cấp chiến dịch nên không có gì để cập nhật: nội dung "
                          + "và kiểu khớp là bất biến bên Google, và cấp này không có giá thầu. Phải xoá rồi thêm lại.";
                    return null;

                default:
                    error = $"Loại thao tác từ khoá không hỗ trợ: {op.Kind}.";
                    return null;
            }
        }

        /// <summary>
        /// Ad-group criterion name, e.g. customers/123/adGroupCriteria/456~789 for criterion 789 in
        /// group 456.
        /// </summary>
        private static string AdGroupCriterionResource(string customerId, string externalGroupId, string criterionId)
            => $"customers/{customerId}/adGroupCriteria/{externalGroupId}~{criterionId}";

        // ============================================================
        // Dựng cây chiến dịch (dùng chung đẩy thật + kiểm tra thử)
        // ============================================================

        /// <summary>
        /// Kết quả dựng thao tác, giữ bản đồ nút ↔ thao tác để đọc phản hồi theo
        /// đúng thứ tự. <c>Key</c> là khoá nội bộ, không phải ID Google — dùng để map ngược.
        /// </summary>
        private sealed class CampaignTreePlan
        {
            /// <summary>
            /// Operations are sent in this order; Sequence holds one node per operation at the same
            /// index.
            /// </summary>
            public List<MutateOperation> Operations { get; } = [];
            /// <summary>
            /// Read by ReadMutateResponse by position against the response list.
            /// </summary>
            public List<CampaignTreeNode> Sequence { get; } = [];
        }

        /// <summary>
        /// Other marks criteria and keywords whose response items are not read back.
        /// </summary>
        private enum CampaignTreeNodeKind { Other, Budget, Campaign, Group, Ad }

        private sealed class CampaignTreeNode
        {
            /// <summary>
            /// Kind tells ReadMutateResponse which result field of the response item holds the
            /// resource name.
            /// </summary>
            public CampaignTreeNodeKind Kind { get; private init; }
            /// <summary>
            /// Temporary resource name for Budget and Campaign, group name for Group, ad key for
            /// Ad, null for Other; only the Group and Ad keys are used when reading responses.
            /// </summary>
            public string? Key { get; private init; }

            /// <summary>
            /// Factory methods are the only way to build a node, since both properties are private
            /// init.
            /// </summary>
            public static CampaignTreeNode Budget(string resource) => new() { Kind = CampaignTreeNodeKind.Budget, Key = resource };
            public static CampaignTreeNode Campaign(string resource) => new() { Kind = CampaignTreeNodeKind.Campaign, Key = resource };
            public static CampaignTreeNode Group(string name) => new() { Kind = CampaignTreeNodeKind.Group, Key = name };
            public static CampaignTreeNode Ad(string key) => new() { Kind = CampaignTreeNodeKind.Ad, Key = key };
            public static CampaignTreeNode Other() => new() { Kind = CampaignTreeNodeKind.Other };
        }
    }
}
