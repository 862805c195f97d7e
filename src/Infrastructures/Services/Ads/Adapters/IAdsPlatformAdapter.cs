using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters
{
    /// <summary>
    /// Yêu cầu xác thực gửi từ lớp ứng dụng sang adapter, nêu rõ kết nối đang được liên kết.
    /// </summary>
    public class AdsAuthRequest
    {
        /// <summary>
        /// Identifies which stored connection the resulting tokens belong to when the sign-in
        /// completes.
        /// </summary>
        public int ConnectionId { get; set; }
        public string RedirectUri { get; set; }
        /// <summary>
        /// Defaults to empty rather than null, so callers that never set it still pass a non-null
        /// value to the platform round trip.
        /// </summary>
        public string State { get; set; } = string.Empty;
    }

    /// <summary>
    /// Kết quả trao đổi mã ủy quyền lấy token từ nền tảng quảng cáo.
    /// </summary>
    public class AdsAuthResult
    {
        public bool Success { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Null means the platform gave no expiry, not that the token has already expired.
        /// </summary>
        public DateTimeOffset? ExpiresAt { get; set; }
        /// <summary>
        /// Read together with Success; a false result carries its reason here and in
        /// PlatformErrorCode.
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Mã lỗi gốc do nền tảng cung cấp.
        /// </summary>
        public string PlatformErrorCode { get; set; }
    }

    /// <summary>
    /// Tài khoản quảng cáo đã chuẩn hóa ở tầng ứng dụng, độc lập với nền tảng gốc.
    /// </summary>
    public class AdsAccountDto
    {
        public string ExternalId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Starts as Unknown, so an account whose platform status was never mapped is not mistaken
        /// for an active one.
        /// </summary>
        public AdsEntityStatus Status { get; set; } = AdsEntityStatus.Unknown;
        public string CurrencyCode { get; set; }
        public string TimeZone { get; set; }
        public bool IsManager { get; set; }
        public bool IsTestAccount { get; set; }
        /// <summary>
        /// Keeps platform-specific fields that have no place in the normalized shape.
        /// </summary>
        public string PlatformPayloadJson { get; set; }
    }

    /// <summary>
    /// Lỗi riêng cho từng tài khoản khi truy vấn thông tin hàng loạt.
    /// </summary>
    public class AdsAccountFetchError
    {
        public string ExternalAccountId { get; set; }
        public string Message { get; set; } = string.Empty;
        public string PlatformErrorCode { get; set; }
        public string Endpoint { get; set; }
        public string DiagnosticJson { get; set; }
    }

    /// <summary>
    /// Gom danh sách tài khoản truy vấn được và lỗi riêng của từng tài khoản.
    /// </summary>
    public class AdsAccountFetchResult
    {
        public List<AdsAccountDto> Accounts { get; set; } = new();
        /// <summary>
        /// Held separately from Accounts.Count, so the two can differ when some accounts fail and
        /// appear in Errors instead.
        /// </summary>
        public int AccessibleCount { get; set; }
        /// <summary>
        /// One entry per failing account, so a partial failure still returns the accounts that did
        /// load.
        /// </summary>
        public List<AdsAccountFetchError> Errors { get; set; } = new();
    }

    /// <summary>
    /// Chiến dịch quảng cáo đã chuẩn hóa, kèm phản hồi gốc của nền tảng.
    /// </summary>
    public class AdsCampaignDto
    {
        public string ExternalId { get; set; } = string.Empty;
        public string ExternalAccountId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the account shape, this has no explicit default and starts at the enum's zero
        /// value.
        /// </summary>
        public AdsEntityStatus Status { get; set; }
        public AdsObjective Objective { get; set; } = AdsObjective.Unknown;
        public AdsBudgetType BudgetType { get; set; } = AdsBudgetType.Unknown;
        /// <summary>
        /// Read together with BudgetType and CurrencyCode; the amount alone does not say whether it
        /// is daily or lifetime.
        /// </summary>
        public decimal BudgetAmount { get; set; }
        public string CurrencyCode { get; set; }
        public string ExternalBudgetId { get; set; }
        public string BiddingStrategy { get; set; }
        public DateOnly? StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        public string ChannelType { get; set; }
        public string ChannelSubType { get; set; }
        public string PlatformPayloadJson { get; set; }
        public string RawResponseJson { get; set; }
    }

    /// <summary>
    /// Nhóm quảng cáo, đối ứng đơn vị "ad group" của nền tảng quảng cáo gốc.
    /// </summary>
    public class AdsGroupDto
    {
        public string ExternalId { get; set; } = string.Empty;
        public string ExternalCampaignId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public AdsEntityStatus Status { get; set; }
        /// <summary>
        /// Null means no group-level bid was returned, which is distinct from a bid of zero.
        /// </summary>
        public decimal? CpcBid { get; set; }
        public string CurrencyCode { get; set; }
        public string GroupType { get; set; }
        public string PlatformPayloadJson { get; set; }
        public string RawResponseJson { get; set; }
    }

    /// <summary>
    /// Mẫu quảng cáo (creative), tương ứng một ad trong nền tảng gốc.
    /// </summary>
    public class AdsAdDto
    {
        public string ExternalId { get; set; } = string.Empty;
        public string ExternalGroupId { get; set; } = string.Empty;
        public string ExternalCampaignId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AdType { get; set; }
        public AdsEntityStatus Status { get; set; }
        public string ApprovalStatus { get; set; }
        public string ReviewStatus { get; set; }
        public string FinalUrl { get; set; }
        public string RawResponseJson { get; set; }
    }

    /// <summary>
    /// Từ khóa nhắm mục tiêu hoặc phủ định, ở cấp nhóm quảng cáo hoặc chiến dịch.
    /// </summary>
    public class AdsKeywordDto
    {
        public string ExternalId { get; set; } = string.Empty;
        public string ExternalCampaignId { get; set; } = string.Empty;
        /// <summary>
        /// Null for campaign-level keywords, where Level names the campaign rather than a group.
        /// </summary>
        public string ExternalGroupId { get; set; }
        public AdsEntityLevel Level { get; set; }
        public string Text { get; set; } = string.Empty;
        public bool IsNegative { get; set; }
        public AdsKeywordMatchType MatchType { get; set; }
        public decimal? CpcBid { get; set; }
        public string CurrencyCode { get; set; }
        public AdsEntityStatus Status { get; set; }
        public string ApprovalStatus { get; set; }
        /// <summary>
        /// Null when the platform reports no score for this keyword.
        /// </summary>
        public int? QualityScore { get; set; }
        public string RawResponseJson { get; set; }
    }

    /// <summary>
    /// Chỉ số hiệu quả đã gom ở một mức chỉ định cho từng ngày.
    /// </summary>
    public class AdsMetricDto
    {
        public string ExternalId { get; set; } = string.Empty;
        public string ExternalAccountId { get; set; } = string.Empty;
        public AdsMetricLevel Level { get; set; }
        /// <summary>
        /// One row covers a single day at the given Level, and ExternalId names the entity at that
        /// level.
        /// </summary>
        public DateOnly Date { get; set; }
        public long Impressions { get; set; }
        public long Clicks { get; set; }
        public decimal Cost { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Conversions { get; set; }
        public decimal ConversionValue { get; set; }
        /// <summary>
        /// Carried as reported rather than computed from Clicks and Impressions here, so it may not
        /// match a local ratio.
        /// </summary>
        public decimal Ctr { get; set; }
        public decimal Cpc { get; set; }
        public long VideoViews { get; set; }
        public string RawResponseJson { get; set; }
    }

    /// <summary>
    /// Payload đẩy một chiến dịch hoàn chỉnh đã xây dựng từ giao diện lên nền tảng quảng cáo.
    /// </summary>
    public class AdsCampaignPublishRequest
    {
        public string ExternalAccountId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public AdsObjective Objective { get; set; }
        public AdsBudgetType BudgetType { get; set; } = AdsBudgetType.Unknown;
        public decimal BudgetAmount { get; set; }
        public DateOnly? StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        /// <summary>
        /// Defaults to Paused, so a request that sets no status does not start spending as soon as
        /// it is created.
        /// </summary>
        public AdsEntityStatus DesiredStatus { get; set; } = AdsEntityStatus.Paused;
        public string PlatformPayloadJson { get; set; }
        /// <summary>
        /// Each group nests its own targeting and creatives, so one request describes the whole
        /// campaign tree.
        /// </summary>
        public List<AdsGroupPublishRequest> Groups { get; set; } = new();
    }

    public class AdsGroupPublishRequest
    {
        public string Name { get; set; } = string.Empty;
        public decimal? CpcBid { get; set; }
        public AdsTargetingPublishRequest Targeting { get; set; }
        public List<AdsCreativePublishRequest> Creatives { get; set; } = new();
        public string PlatformPayloadJson { get; set; }
    }

    public class AdsCreativePublishRequest
    {
        /// <summary>
        /// Size and length limits come from AdsCreativeLimits for the target platform; this shape
        /// does not enforce them.
        /// </summary>
        public List<string> Headlines { get; set; } = new();
        public List<string> Descriptions { get; set; } = new();
        public string FinalUrl { get; set; }
        public string Path1 { get; set; }
        public string Path2 { get; set; }
        public string ImageUrl { get; set; }
        public string VideoUrl { get; set; }
    }

    /// <summary>
    /// Payload áp dụng thay đổi lịch chiếu của một chiến dịch trong một lần gọi.
    /// </summary>
    public class AdsScheduleApplyRequest
    {
        public string ExternalAccountId { get; set; } = string.Empty;
        public string ExternalCampaignId { get; set; } = string.Empty;
        public List<AdsScheduleOperation> Operations { get; set; } = new();
    }

    public class AdsGroupBidOperation
    {
        public string ExternalGroupId { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        /// <summary>
        /// Non-nullable, so every operation sets an explicit bid.
        /// </summary>
        public decimal CpcBid { get; set; }
    }

    /// <summary>
    /// Payload sửa CPC mặc định của nhóm quảng cáo trong một lần gọi.
    /// </summary>
    public class AdsGroupBidApplyRequest
    {
        public string ExternalAccountId { get; set; } = string.Empty;
        public List<AdsGroupBidOperation> Operations { get; set; } = new();
    }

    /// <summary>
    /// Payload thêm hoặc xóa từ khóa trong một lần gọi.
    /// </summary>
    public class AdsKeywordApplyRequest
    {
        public string ExternalAccountId { get; set; } = string.Empty;
        public string ExternalCampaignId { get; set; } = string.Empty;
        /// <summary>
        /// Null when the operations act at campaign level.
        /// </summary>
        public string ExternalGroupId { get; set; }
        public List<AdsKeywordOperation> Operations { get; set; } = new();
    }

    /// <summary>
    /// Payload sửa thuộc tính chiến dịch, mỗi trường chỉ có nghĩa khi được khai báo.
    /// </summary>
    public class AdsCampaignUpdateRequest
    {
        public string ExternalAccountId { get; set; } = string.Empty;
        public string ExternalCampaignId { get; set; } = string.Empty;
        /// <summary>
        /// Null, or a null nullable field, means that property is left unchanged; only supplied
        /// values are sent.
        /// </summary>
        public string Name { get; set; }
        public AdsEntityStatus? Status { get; set; }
        public decimal? BudgetAmount { get; set; }
        public DateOnly? StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        public string PlatformPayloadJson { get; set; }
    }
}
