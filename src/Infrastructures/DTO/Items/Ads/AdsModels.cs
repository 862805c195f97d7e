/*
 * Data carriers for ad reporting, publishing previews, schedules and sync logs. No class holds
 * logic, so every total, ratio and display string is filled by whoever builds the object. Many
 * enum fields come paired with a string twin (Platform with PlatformStr, Status with StatusStr,
 * and so on), and nothing here derives one from the other, so producers must set both together.
 * Collections start empty, while the two summaries in the overview are declared non-null but left
 * unset until assigned.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads
{
    public class AdsMetricSummaryItem
    {
        /// <summary>
        /// FromDate and ToDate are DateOnly, so the range carries no time of day or offset.
        /// </summary>
        public DateOnly FromDate { get; set; }
        public DateOnly ToDate { get; set; }
        public long Impressions { get; set; }
        public long Clicks { get; set; }
        public decimal Cost { get; set; }
        public string? CurrencyCode { get; set; }
        public decimal Conversions { get; set; }
        public decimal ConversionValue { get; set; }
        /// <summary>
        /// Ctr, Cpc, Cpa and Roas are stored values, not computed from the counts here, so they
        /// stay consistent only if the producer derives them from the same totals.
        /// </summary>
        public decimal Ctr { get; set; }
        public decimal Cpc { get; set; }
        public decimal Cpa { get; set; }
        public decimal Roas { get; set; }
        public long VideoViews { get; set; }
        public bool IsMixedCurrency { get; set; }
        public List<AdsMetricDailyItem> Daily { get; set; } = new();
    }

    public class AdsMetricOverviewItem
    {
        /// <summary>
        /// Initialized with null! to satisfy nullable checks; reading Current or Previous before
        /// assignment gives null at run time.
        /// </summary>
        public AdsMetricSummaryItem Current { get; set; } = null!;
        public AdsMetricSummaryItem Previous { get; set; } = null!;
        public int AccountCount { get; set; }
        public int CampaignCount { get; set; }
        public DateTimeOffset? LastSyncedAt { get; set; }
    }

    public class AdsMetricStatusItem
    {
        public DateOnly? LatestDate { get; set; }
        public DateTimeOffset? LastSyncedAt { get; set; }
    }

    public class AdsMetricPlatformItem
    {
        public AdsPlatform Platform { get; set; }
        public string PlatformStr { get; set; } = string.Empty;
        public long Impressions { get; set; }
        public long Clicks { get; set; }
        public decimal Cost { get; set; }
        public string? CurrencyCode { get; set; }
        public bool IsMixedCurrency { get; set; }
        public decimal Conversions { get; set; }
        public decimal ConversionValue { get; set; }
        public decimal Ctr { get; set; }
        public decimal Cpc { get; set; }
        public decimal Cpa { get; set; }
        /// <summary>
        /// CostShare is another stored figure with no computation in this class.
        /// </summary>
        public decimal CostShare { get; set; }
    }

    public class AdsTopCampaignItem
    {
        /// <summary>
        /// Campaigns are keyed by Guid while AdsAccountId is an int, so the two ids are not
        /// interchangeable.
        /// </summary>
        public Guid CampaignId { get; set; }
        public string CampaignName { get; set; } = string.Empty;
        public AdsPlatform Platform { get; set; }
        public string PlatformStr { get; set; } = string.Empty;
        public int AdsAccountId { get; set; }
        public string? AdsAccountName { get; set; }
        public AdsEntityStatus Status { get; set; }
        public string StatusStr { get; set; } = string.Empty;
        public long Impressions { get; set; }
        public long Clicks { get; set; }
        public decimal Cost { get; set; }
        public string? CurrencyCode { get; set; }
        public decimal Conversions { get; set; }
        public decimal ConversionValue { get; set; }
        public decimal Ctr { get; set; }
        public decimal Cpc { get; set; }
        public decimal Cpa { get; set; }
    }

    public class AdsPublishPreviewItem
    {
        public Guid CampaignId { get; set; }
        public string CampaignName { get; set; } = string.Empty;
        public AdsPlatform Platform { get; set; }
        public string PlatformStr { get; set; } = string.Empty;
        public string AdsAccountName { get; set; } = string.Empty;
        public string ExternalAccountId { get; set; } = string.Empty;
        public bool IsTestAccount { get; set; }
        public AdsBudgetType BudgetType { get; set; }
        public string BudgetTypeStr { get; set; } = string.Empty;
        public decimal DailyBudget { get; set; }
        public string? CurrencyCode { get; set; }
        public DateOnly? StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        public int? RunningDays { get; set; }
        /// <summary>
        /// RunningDays and EstimatedMaxCost are nullable independently of StartDate and EndDate;
        /// nothing in this class ties them together.
        /// </summary>
        public decimal? EstimatedMaxCost { get; set; }
        public int GroupCount { get; set; }
        public int AdCount { get; set; }
        public int KeywordCount { get; set; }
        /// <summary>
        /// CanPublish is its own flag and is not derived from Errors, so a producer must keep the
        /// two consistent.
        /// </summary>
        public bool CanPublish { get; set; }
        public bool SupportsValidateOnly { get; set; }
        /// <summary>
        /// Defaults to a fixed display label when the producer does not set one.
        /// </summary>
        public string CreatedStatusStr { get; set; } = "Tạm dừng";
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }

    public class AdsScheduleItem
    {
        public Guid Id { get; set; }
        public Guid AdsCampaignId { get; set; }
        public int AdsAccountId { get; set; }
        public AdsPlatform Platform { get; set; }
        public string? ExternalId { get; set; }
        /// <summary>
        /// Uses System.DayOfWeek, where Sunday is 0 and Saturday is 6.
        /// </summary>
        public DayOfWeek DayOfWeek { get; set; }
        public string DayOfWeekStr { get; set; } = string.Empty;
        /// <summary>
        /// Start and end times are split into hour and minute ints with no range check here;
        /// TimeRangeStr is a separate display string.
        /// </summary>
        public int StartHour { get; set; }
        public int StartMinute { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public string TimeRangeStr { get; set; } = string.Empty;
        /// <summary>
        /// BidModifier may be null, in which case BidModifierPercentStr still starts as an empty
        /// string.
        /// </summary>
        public decimal? BidModifier { get; set; }
        public string BidModifierPercentStr { get; set; } = string.Empty;
        public AdsEntityStatus Status { get; set; }
        public string StatusStr { get; set; } = string.Empty;
        public AdsSyncStatus SyncStatus { get; set; }
        public string SyncStatusStr { get; set; } = string.Empty;
        public DateTimeOffset? LastSyncedAt { get; set; }
        public string? LastErrorMessage { get; set; }
    }

    public class AdsSyncLogItem
    {
        public Guid Id { get; set; }
        public int? AdsConnectionId { get; set; }
        public string? AdsConnectionName { get; set; }
        public int? AdsAccountId { get; set; }
        public AdsPlatform Platform { get; set; }
        public string PlatformStr { get; set; } = string.Empty;
        public AdsSyncDirection Direction { get; set; }
        public string DirectionStr { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public AdsEntityLevel? EntityLevel { get; set; }
        public string? EntityLevelStr { get; set; }
        public Guid? EntityId { get; set; }
        public string? Endpoint { get; set; }
        public string? RequestJson { get; set; }
        public string? ResponseJson { get; set; }
        /// <summary>
        /// HttpStatusCode is nullable and IsSuccess is set independently, so a log entry can be
        /// unsuccessful without any status code.
        /// </summary>
        public int? HttpStatusCode { get; set; }
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public string? PlatformErrorCode { get; set; }
        /// <summary>
        /// Duration is stored as whole milliseconds in a long.
        /// </summary>
        public long DurationMs { get; set; }
        public int RecordCount { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
        public string? CreatedByUserName { get; set; }
    }
}
