using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters
{
    /// <summary>
    /// Mô tả khả năng của một adapter nền tảng quảng cáo. Các cờ và giới hạn đều
    /// đọc từ lớp này thay vì hard-code theo nền tảng.
    /// </summary>
    public class AdsPlatformCapabilities
    {
        public AdsPlatform Platform { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string ApiVersion { get; set; } = string.Empty;

        /// <summary>
        /// Cho biết adapter đã được hiện thực thật hay chưa.
        /// </summary>
        public bool IsImplemented { get; set; }

        public bool CanFetchAccounts { get; set; }
        public bool CanFetchCampaigns { get; set; }
        public bool CanFetchGroups { get; set; }
        public bool CanFetchMetrics { get; set; }
        public bool CanFetchSchedules { get; set; }
        public bool CanFetchAds { get; set; }
        public bool CanFetchKeywords { get; set; }

        public bool CanPublishCampaign { get; set; }
        public bool CanUpdateCampaign { get; set; }
        public bool CanChangeStatus { get; set; }
        public bool CanChangeBudget { get; set; }
        public bool CanEditSchedules { get; set; }
        public bool CanEditKeywords { get; set; }
        /// <summary>
        /// Cho biết nền tảng có hỗ trợ từ khóa phủ định hay không.
        /// </summary>
        public bool SupportsNegativeKeywords { get; set; }

        /// <summary>
        /// Meaningful only when SupportsNegativeKeywords is also true.
        /// </summary>
        public bool SupportsCampaignLevelNegativeKeywords { get; set; }

        /// <summary>
        /// Các chiến lược đặt giá thầu mà hiệu chỉnh lịch chiếu có hiệu lực.
        /// Tên chiến lược được so khớp sau khi bỏ dấu gạch dưới và không phân biệt
        /// chữ hoa/chữ thường, ví dụ "MANUAL_CPC" khớp với "ManualCpc".
        /// </summary>
        public List<string> ScheduleBidModifierStrategies { get; set; } = new();

        /// <summary>
        /// Các chiến lược đặt giá thầu mà nền tảng bỏ qua hiệu chỉnh lịch chiếu.
        /// </summary>
        public List<string> ScheduleBidModifierIgnoredStrategies { get; set; } = new();

        /// <summary>
        /// Phân loại chiến lược đặt giá thầu: Applied nếu thuộc danh sách có hiệu lực,
        /// Ignored nếu thuộc danh sách bị bỏ qua, còn lại (kể cả giá trị rỗng) là Unknown.
        /// </summary>
        public AdsScheduleBidModifierSupport ClassifyScheduleBidModifier(string biddingStrategy)
        {
            // An empty or null strategy normalizes to empty and is reported as Unknown, not as
            // Ignored.
            var key = NormalizeStrategy(biddingStrategy);
            if (string.IsNullOrEmpty(key))
                return AdsScheduleBidModifierSupport.Unknown;

            // Checked before the ignored list, so a strategy named in both lists is classified as
            // Applied.
            if (ScheduleBidModifierStrategies.Any(s => NormalizeStrategy(s) == key))
                return AdsScheduleBidModifierSupport.Applied;

            if (ScheduleBidModifierIgnoredStrategies.Any(s => NormalizeStrategy(s) == key))
                return AdsScheduleBidModifierSupport.Ignored;

            return AdsScheduleBidModifierSupport.Unknown;
        }

        private static string NormalizeStrategy(string value)
        {
            // Removes only underscores and case, not spaces or hyphens; for example " manual_cpc "
            // becomes "MANUALCPC", but "MANUAL-CPC" stays distinct.
            return (value ?? string.Empty).Trim().Replace("_", string.Empty).ToUpperInvariant();
        }

        public bool CanEditGroupBid { get; set; }
        public bool CanEditKeywordBid { get; set; }

        /// <summary>
        /// Stays off unless an adapter turns it on explicitly.
        /// </summary>
        public bool SupportsValidateOnly { get; set; } = false;

        public bool HasAdGroupLevel { get; set; }
        public bool SupportsKeywordTargeting { get; set; }
        public bool SupportsLocationTargeting { get; set; }
        public bool SupportsLanguageTargeting { get; set; }
        public bool RequiresOAuth { get; set; }
        public bool RequiresDeveloperToken { get; set; }

        /// <summary>
        /// Các chiến lược đặt giá thầu mà CPC mặc định của nhóm quảng cáo có hiệu lực
        /// và các chiến lược bỏ qua nó; so khớp giống như lịch chiếu.
        /// </summary>
        public List<string> GroupBidStrategies { get; set; } = new();
        public List<string> GroupBidIgnoredStrategies { get; set; } = new();
        /// <summary>
        /// Follows the same order as ClassifyScheduleBidModifier: the applied list takes
        /// precedence, and empty input gives Unknown.
        /// </summary>
        public AdsGroupBidSupport ClassifyGroupBid(string biddingStrategy)
        {
            var key = NormalizeStrategy(biddingStrategy);
            if (string.IsNullOrEmpty(key))
                return AdsGroupBidSupport.Unknown;

            if (GroupBidStrategies.Any(s => NormalizeStrategy(s) == key))
                return AdsGroupBidSupport.Applied;

            if (GroupBidIgnoredStrategies.Any(s => NormalizeStrategy(s) == key))
                return AdsGroupBidSupport.Ignored;

            return AdsGroupBidSupport.Unknown;
        }

        public List<AdsMetricLevel> SupportedMetricLevels { get; set; } = new();
        public List<AdsObjective> SupportedObjectives { get; set; } = new();
        public List<AdsBudgetType> SupportedBudgetTypes { get; set; } = new();
        /// <summary>
        /// Starts as an empty instance, so every limit is zero until the adapter fills it in.
        /// </summary>
        public AdsCreativeLimits CreativeLimits { get; set; } = new();
        public List<AdsCredentialField> CredentialFields { get; set; } = new();
        public string Notes { get; set; }
    }

    /// <summary>
    /// Giới hạn ký tự và số lượng cho form quảng cáo, lấy từ nền tảng thay vì ép chung một cỡ.
    /// </summary>
    public class AdsCreativeLimits
    {
        public int MinHeadlines { get; set; }
        public int MaxHeadlines { get; set; }
        public int MaxHeadlineLength { get; set; }
        public int MinDescriptions { get; set; }
        public int MaxDescriptions { get; set; }
        public int MaxDescriptionLength { get; set; }
        public int MaxPathLength { get; set; }
        public bool SupportsDisplayPath { get; set; }
        public bool RequiresFinalUrl { get; set; }
        public bool RequiresImage { get; set; }
        /// <summary>
        /// Zero here is the unset default, not a confirmed platform limit.
        /// </summary>
        public int MaxKeywordsPerGroup { get; set; }
    }
}
