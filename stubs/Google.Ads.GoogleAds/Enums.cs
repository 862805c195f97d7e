// Stand-in for Google.Ads.GoogleAds.V25.Enums: the enum wrappers (XxxEnum.Types.Xxx) the adapter reads and writes,
// with the values of the Google Ads API v25.
namespace Google.Ads.GoogleAds.V25.Enums
{
    public static class CampaignStatusEnum { public static class Types { public enum CampaignStatus { Unspecified = 0, Unknown = 1, Enabled = 2, Paused = 3, Removed = 4 } } }
    public static class AdGroupStatusEnum { public static class Types { public enum AdGroupStatus { Unspecified = 0, Unknown = 1, Enabled = 2, Paused = 3, Removed = 4 } } }
    public static class AdGroupAdStatusEnum { public static class Types { public enum AdGroupAdStatus { Unspecified = 0, Unknown = 1, Enabled = 2, Paused = 3, Removed = 4 } } }
    public static class AdGroupCriterionStatusEnum { public static class Types { public enum AdGroupCriterionStatus { Unspecified = 0, Unknown = 1, Enabled = 2, Paused = 3, Removed = 4 } } }
    public static class CampaignCriterionStatusEnum { public static class Types { public enum CampaignCriterionStatus { Unspecified = 0, Unknown = 1, Enabled = 2, Paused = 3, Removed = 4 } } }
    public static class CustomerStatusEnum { public static class Types { public enum CustomerStatus { Unspecified = 0, Unknown = 1, Enabled = 2, Canceled = 3, Suspended = 4, Closed = 5 } } }
    public static class AdGroupTypeEnum { public static class Types { public enum AdGroupType { Unspecified = 0, Unknown = 1, SearchStandard = 2, DisplayStandard = 3, ShoppingProductAds = 4, VideoTrueViewInStream = 6, SearchDynamicAds = 15 } } }
    public static class AdvertisingChannelTypeEnum { public static class Types { public enum AdvertisingChannelType { Unspecified = 0, Unknown = 1, Search = 2, Display = 3, Shopping = 4, Hotel = 5, Video = 6, MultiChannel = 7, Local = 8, Smart = 9, PerformanceMax = 10, LocalServices = 11, Travel = 13, DemandGen = 14 } } }
    public static class AdvertisingChannelSubTypeEnum { public static class Types { public enum AdvertisingChannelSubType { Unspecified = 0, Unknown = 1, SearchMobileApp = 2, DisplayMobileApp = 3, SearchExpress = 4, DisplayExpress = 5 } } }
    public static class BiddingStrategyTypeEnum { public static class Types { public enum BiddingStrategyType { Unspecified = 0, Unknown = 1, Commission = 16, EnhancedCpc = 2, ManualCpc = 3, ManualCpm = 4, ManualCpv = 13, MaximizeConversions = 10, MaximizeConversionValue = 11, TargetCpa = 6, TargetImpressionShare = 15, TargetRoas = 8, TargetSpend = 9 } } }
    public static class BudgetDeliveryMethodEnum { public static class Types { public enum BudgetDeliveryMethod { Unspecified = 0, Unknown = 1, Standard = 2, Accelerated = 3 } } }
    public static class BudgetPeriodEnum { public static class Types { public enum BudgetPeriod { Unspecified = 0, Unknown = 1, Daily = 2, CustomPeriod = 5 } } }
    public static class DayOfWeekEnum { public static class Types { public enum DayOfWeek { Unspecified = 0, Unknown = 1, Monday = 2, Tuesday = 3, Wednesday = 4, Thursday = 5, Friday = 6, Saturday = 7, Sunday = 8 } } }
    public static class MinuteOfHourEnum { public static class Types { public enum MinuteOfHour { Unspecified = 0, Unknown = 1, Zero = 2, Fifteen = 3, Thirty = 4, FortyFive = 5 } } }
    public static class KeywordMatchTypeEnum { public static class Types { public enum KeywordMatchType { Unspecified = 0, Unknown = 1, Exact = 2, Phrase = 3, Broad = 4 } } }
    /// <summary>
    /// Only some AdType members are declared here, while the library's enum has more, such as
    /// ImageAd, so a value that is not listed cannot be named against this stub.
    /// </summary>
    public static class AdTypeEnum { public static class Types { public enum AdType { Unspecified = 0, Unknown = 1, TextAd = 2, ExpandedTextAd = 3, ResponsiveSearchAd = 15, ResponsiveDisplayAd = 19 } } }
    public static class PolicyApprovalStatusEnum { public static class Types { public enum PolicyApprovalStatus { Unspecified = 0, Unknown = 1, Disapproved = 2, ApprovedLimited = 3, Approved = 4, AreaOfInterestOnly = 5 } } }
    public static class PolicyReviewStatusEnum { public static class Types { public enum PolicyReviewStatus { Unspecified = 0, Unknown = 1, ReviewInProgress = 2, Reviewed = 3, UnderAppeal = 4, EligibleMayServe = 5 } } }
    public static class AdGroupCriterionApprovalStatusEnum { public static class Types { public enum AdGroupCriterionApprovalStatus { Unspecified = 0, Unknown = 1, Approved = 2, Disapproved = 3, PendingReview = 4, UnderReview = 5 } } }
}
