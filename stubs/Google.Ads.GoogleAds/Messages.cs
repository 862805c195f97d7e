// Stand-in for the Google Ads API v25 messages (V25.Common, V25.Resources, V25.Services): plain classes with
// the fields the adapter sets and reads. ToString gives the message as JSON, as protobuf messages do.
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Ads.GoogleAds.V25.Common;
using Google.Ads.GoogleAds.V25.Enums;
using Google.Ads.GoogleAds.V25.Resources;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;

namespace Google.Ads.GoogleAds
{
    /// <summary>
    /// Unlike generated protobuf messages, these classes keep reference equality and have no Clone,
    /// parser or descriptor, so two messages with equal fields are never Equal here.
    /// </summary>
    public abstract class StandInMessage
    {
        private static readonly JsonSerializerOptions Json = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>
        /// Protobuf's JSON form leaves out fields at their default value, writes int64 values as
        /// strings and writes enums by their proto names; this one leaves out only nulls, writes
        /// longs as numbers and writes enums by their C# member names.
        /// </summary>
        public override string ToString() => JsonSerializer.Serialize(this, GetType(), Json);
    }
}

namespace Google.Ads.GoogleAds.V25.Common
{
    public class KeywordInfo : StandInMessage
    {
        private string _text;

        /// <summary>
        /// Assigning null here clears the field and makes HasText false, whereas the generated
        /// protobuf setter throws ArgumentNullException.
        /// </summary>
        public string Text { get => _text ?? ""; set => _text = value; }
        public bool HasText => _text != null;
        public KeywordMatchTypeEnum.Types.KeywordMatchType MatchType { get; set; }
    }

    public class LocationInfo : StandInMessage { public string GeoTargetConstant { get; set; } = ""; }

    public class LanguageInfo : StandInMessage { public string LanguageConstant { get; set; } = ""; }

    public class AdScheduleInfo : StandInMessage
    {
        public DayOfWeekEnum.Types.DayOfWeek DayOfWeek { get; set; }
        public int StartHour { get; set; }
        public MinuteOfHourEnum.Types.MinuteOfHour StartMinute { get; set; }
        public int EndHour { get; set; }
        public MinuteOfHourEnum.Types.MinuteOfHour EndMinute { get; set; }
    }

    public class AdTextAsset : StandInMessage
    {
        private string _text;

        public string Text { get => _text ?? ""; set => _text = value; }
        public bool HasText => _text != null;
    }

    public class ResponsiveSearchAdInfo : StandInMessage
    {
        public RepeatedField<AdTextAsset> Headlines { get; } = new();
        public RepeatedField<AdTextAsset> Descriptions { get; } = new();
        public string Path1 { get; set; } = "";
        public string Path2 { get; set; } = "";
    }

    public class ManualCpc : StandInMessage { public bool EnhancedCpcEnabled { get; set; } }

    public class Metrics : StandInMessage
    {
        public long Impressions { get; set; }
        public long Clicks { get; set; }
        public long CostMicros { get; set; }
        public double Conversions { get; set; }
        public double ConversionsValue { get; set; }
        public double Ctr { get; set; }
        public double AverageCpc { get; set; }
        public long VideoTrueviewViews { get; set; }
    }

    public class Segments : StandInMessage { public string Date { get; set; } = ""; }
}

namespace Google.Ads.GoogleAds.V25.Resources
{
    public class Customer : StandInMessage
    {
        public string ResourceName { get; set; } = "";
        public long Id { get; set; }
        public string DescriptiveName { get; set; } = "";
        public string CurrencyCode { get; set; } = "";
        public string TimeZone { get; set; } = "";
        public bool Manager { get; set; }
        public bool TestAccount { get; set; }
        public CustomerStatusEnum.Types.CustomerStatus Status { get; set; }
    }

    public class CustomerClient : StandInMessage
    {
        public string ResourceName { get; set; } = "";
        public long Id { get; set; }
        public string DescriptiveName { get; set; } = "";
        public string CurrencyCode { get; set; } = "";
        public string TimeZone { get; set; } = "";
        public bool Manager { get; set; }
        public bool TestAccount { get; set; }
        public long Level { get; set; }
        public CustomerStatusEnum.Types.CustomerStatus Status { get; set; }
    }

    public class Campaign : StandInMessage
    {
        public string ResourceName { get; set; } = "";
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public CampaignStatusEnum.Types.CampaignStatus Status { get; set; }
        public AdvertisingChannelTypeEnum.Types.AdvertisingChannelType AdvertisingChannelType { get; set; }
        public AdvertisingChannelSubTypeEnum.Types.AdvertisingChannelSubType AdvertisingChannelSubType { get; set; }
        public BiddingStrategyTypeEnum.Types.BiddingStrategyType BiddingStrategyType { get; set; }
        public string StartDateTime { get; set; } = "";
        public string EndDateTime { get; set; } = "";
        public string CampaignBudget { get; set; } = "";
        /// <summary>
        /// In the API, manual_cpc is one case of the campaign's bidding-strategy oneof; here it is
        /// a plain property, so setting it clears nothing else.
        /// </summary>
        public ManualCpc ManualCpc { get; set; }
        public Types.NetworkSettings NetworkSettings { get; set; }

        public static class Types
        {
            public class NetworkSettings : StandInMessage
            {
                public bool TargetGoogleSearch { get; set; }
                public bool TargetSearchNetwork { get; set; }
                public bool TargetContentNetwork { get; set; }
                public bool TargetPartnerSearchNetwork { get; set; }
            }
        }
    }

    public class CampaignBudget : StandInMessage
    {
        public string ResourceName { get; set; } = "";
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public long AmountMicros { get; set; }
        public BudgetPeriodEnum.Types.BudgetPeriod Period { get; set; }
        public BudgetDeliveryMethodEnum.Types.BudgetDeliveryMethod DeliveryMethod { get; set; }
        public bool ExplicitlyShared { get; set; }
    }

    public class AdGroup : StandInMessage
    {
        public string ResourceName { get; set; } = "";
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Campaign { get; set; } = "";
        public AdGroupStatusEnum.Types.AdGroupStatus Status { get; set; }
        public AdGroupTypeEnum.Types.AdGroupType Type { get; set; }
        public long CpcBidMicros { get; set; }
    }

    public class Ad : StandInMessage
    {
        private long? _id;
        private string _name;

        public string ResourceName { get; set; } = "";
        public long Id { get => _id ?? 0; set => _id = value; }
        public bool HasId => _id.HasValue;
        public string Name { get => _name ?? ""; set => _name = value; }
        public bool HasName => _name != null;
        public AdTypeEnum.Types.AdType Type { get; set; }
        public RepeatedField<string> FinalUrls { get; } = new();
        public ResponsiveSearchAdInfo ResponsiveSearchAd { get; set; }
    }

    public class AdGroupAdPolicySummary : StandInMessage
    {
        public PolicyApprovalStatusEnum.Types.PolicyApprovalStatus ApprovalStatus { get; set; }
        public PolicyReviewStatusEnum.Types.PolicyReviewStatus ReviewStatus { get; set; }
    }

    public class AdGroupAd : StandInMessage
    {
        public string ResourceName { get; set; } = "";
        public string AdGroup { get; set; } = "";
        public Ad Ad { get; set; }
        public AdGroupAdStatusEnum.Types.AdGroupAdStatus Status { get; set; }
        public AdGroupAdPolicySummary PolicySummary { get; set; }
    }

    public class AdGroupCriterion : StandInMessage
    {
        private long? _criterionId;
        private bool? _negative;
        private long? _cpcBidMicros;

        public string ResourceName { get; set; } = "";
        public string AdGroup { get; set; } = "";
        public long CriterionId { get => _criterionId ?? 0; set => _criterionId = value; }
        public bool HasCriterionId => _criterionId.HasValue;
        public bool Negative { get => _negative ?? false; set => _negative = value; }
        public bool HasNegative => _negative.HasValue;
        public long CpcBidMicros { get => _cpcBidMicros ?? 0; set => _cpcBidMicros = value; }
        public bool HasCpcBidMicros => _cpcBidMicros.HasValue;
        public AdGroupCriterionStatusEnum.Types.AdGroupCriterionStatus Status { get; set; }
        public AdGroupCriterionApprovalStatusEnum.Types.AdGroupCriterionApprovalStatus ApprovalStatus { get; set; }
        public KeywordInfo Keyword { get; set; }
        public Types.QualityInfo QualityInfo { get; set; }

        public static class Types
        {
            public class QualityInfo : StandInMessage
            {
                private int? _qualityScore;

                public int QualityScore { get => _qualityScore ?? 0; set => _qualityScore = value; }
                public bool HasQualityScore => _qualityScore.HasValue;
            }
        }
    }

    public class CampaignCriterion : StandInMessage
    {
        private long? _criterionId;
        private bool? _negative;
        private float? _bidModifier;

        public string ResourceName { get; set; } = "";
        public string Campaign { get; set; } = "";
        public long CriterionId { get => _criterionId ?? 0; set => _criterionId = value; }
        public bool HasCriterionId => _criterionId.HasValue;
        public bool Negative { get => _negative ?? false; set => _negative = value; }
        public bool HasNegative => _negative.HasValue;
        public float BidModifier { get => _bidModifier ?? 0; set => _bidModifier = value; }
        public bool HasBidModifier => _bidModifier.HasValue;
        public CampaignCriterionStatusEnum.Types.CampaignCriterionStatus Status { get; set; }
        /// <summary>
        /// In the API, Keyword, Location, Language and AdSchedule are cases of one criterion oneof,
        /// so setting one clears the rest; here they are independent and several can be set at
        /// once.
        /// </summary>
        public KeywordInfo Keyword { get; set; }
        public LocationInfo Location { get; set; }
        public LanguageInfo Language { get; set; }
        public AdScheduleInfo AdSchedule { get; set; }
    }
}

namespace Google.Ads.GoogleAds.V25.Services
{
    public class GoogleAdsRow : StandInMessage
    {
        public Customer Customer { get; set; }
        public CustomerClient CustomerClient { get; set; }
        public Campaign Campaign { get; set; }
        public CampaignBudget CampaignBudget { get; set; }
        public AdGroup AdGroup { get; set; }
        public AdGroupAd AdGroupAd { get; set; }
        public AdGroupCriterion AdGroupCriterion { get; set; }
        public CampaignCriterion CampaignCriterion { get; set; }
        public Metrics Metrics { get; set; }
        public Segments Segments { get; set; }
    }

    public class ListAccessibleCustomersRequest : StandInMessage { }

    public class ListAccessibleCustomersResponse : StandInMessage { public RepeatedField<string> ResourceNames { get; } = new(); }

    public class SearchGoogleAdsRequest : StandInMessage
    {
        public string CustomerId { get; set; } = "";
        public string Query { get; set; } = "";
    }

    public class SearchGoogleAdsStreamRequest : StandInMessage
    {
        public string CustomerId { get; set; } = "";
        public string Query { get; set; } = "";
    }

    public class SearchGoogleAdsStreamResponse : StandInMessage { public RepeatedField<GoogleAdsRow> Results { get; } = new(); }

    public class MutateGoogleAdsRequest : StandInMessage
    {
        public string CustomerId { get; set; } = "";
        public bool PartialFailure { get; set; }
        public bool ValidateOnly { get; set; }
        public RepeatedField<MutateOperation> MutateOperations { get; } = new();
    }

    public class MutateGoogleAdsResponse : StandInMessage
    {
        public RepeatedField<MutateOperationResponse> MutateOperationResponses { get; } = new();
    }

    public abstract class StandInOperation<T> : StandInMessage where T : class
    {
        /// <summary>
        /// In the API, Create, Update and Remove form a oneof; here they are independent, so one
        /// operation can carry more than one of them.
        /// </summary>
        public T Create { get; set; }
        public T Update { get; set; }
        public string Remove { get; set; }
        public FieldMask UpdateMask { get; set; }
    }

    public class CampaignOperation : StandInOperation<Campaign> { }
    public class CampaignBudgetOperation : StandInOperation<CampaignBudget> { }
    public class AdGroupOperation : StandInOperation<AdGroup> { }
    public class AdGroupAdOperation : StandInOperation<AdGroupAd> { }
    public class AdGroupCriterionOperation : StandInOperation<AdGroupCriterion> { }
    public class CampaignCriterionOperation : StandInOperation<CampaignCriterion> { }

    public class MutateOperation : StandInMessage
    {
        /// <summary>
        /// The API makes these a oneof holding exactly one operation; here each is its own
        /// property, and any number of them may be set or all left null.
        /// </summary>
        public CampaignBudgetOperation CampaignBudgetOperation { get; set; }
        public CampaignOperation CampaignOperation { get; set; }
        public AdGroupOperation AdGroupOperation { get; set; }
        public AdGroupAdOperation AdGroupAdOperation { get; set; }
        public AdGroupCriterionOperation AdGroupCriterionOperation { get; set; }
        public CampaignCriterionOperation CampaignCriterionOperation { get; set; }
    }

    public class MutateResult : StandInMessage { public string ResourceName { get; set; } = ""; }

    public class MutateOperationResponse : StandInMessage
    {
        /// <summary>
        /// In the API, only the result matching the operation is set, as one case of a oneof; here
        /// these are independent properties.
        /// </summary>
        public MutateResult CampaignBudgetResult { get; set; }
        public MutateResult CampaignResult { get; set; }
        public MutateResult AdGroupResult { get; set; }
        public MutateResult AdGroupAdResult { get; set; }
        public MutateResult AdGroupCriterionResult { get; set; }
        public MutateResult CampaignCriterionResult { get; set; }
    }
}
