/*
 * Converts between Google Ads API values and the platform's own types: money in micros, customer
 * and resource ids, status, channel, match-type, weekday and minute enums, date strings and SDK
 * enum names. Mappings from Google text trim and upper-case their input and fall back to a default
 * or null for unknown values. Several mappings toward Google throw on values they cannot express.
 * Every member is static and keeps no state.
 */
using Google.Ads.GoogleAds.V25.Common;
using Google.Ads.GoogleAds.V25.Enums;
using Google.Ads.GoogleAds.V25.Resources;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters.Google;

public static class GoogleAdsMapper
{
    public const long MicrosPerUnit = 1_000_000L;

    /// <summary>
    /// Rounds half away from zero at the micro, e.g. 12.3456785 becomes 12345678.5 and then
    /// 12345679. decimal.ToInt64 throws OverflowException beyond the long range.
    /// </summary>
    public static long ToMicros(decimal amount)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount), "Số tiền không được âm.");

        return decimal.ToInt64(decimal.Round(amount * MicrosPerUnit, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Decimal division keeps the result exact, e.g. 2500000 gives 2.5.
    /// </summary>
    public static decimal FromMicros(long micros) => micros / (decimal)MicrosPerUnit;

    /// <summary>
    /// A missing value counts as zero.
    /// </summary>
    public static decimal FromMicros(long? micros)
        => micros is null ? 0 : FromMicros(micros.Value);

    /// <summary>
    /// For double-valued inputs. The cast to decimal throws OverflowException for NaN, infinity or
    /// values beyond decimal's range.
    /// </summary>
    public static decimal FromMicros(double micros)
        => (decimal)micros / MicrosPerUnit;

    /// <summary>
    /// Unlike GoogleAdsClientFactory.NormalizeCustomerId, blank input gives an empty string, not
    /// null.
    /// </summary>
    public static string NormalizeCustomerId(string? customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId)) return string.Empty;

        return new string(customerId.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Takes the text after the last slash, e.g. "customers/1/campaigns/42" gives "42". With no
    /// slash or a trailing slash, the whole input is returned.
    /// </summary>
    public static string ExtractIdFromResourceName(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName)) return string.Empty;

        var lastSlash = resourceName.LastIndexOf('/');
        return lastSlash < 0 || lastSlash >= resourceName.Length - 1
            ? resourceName
            : resourceName[(lastSlash + 1)..];
    }

    /// <summary>
    /// Composite ids are joined by '~', so "customers/1/adGroupAds/7~99" gives "99". Without '~'
    /// the tail itself is returned.
    /// </summary>
    public static string ExtractChildIdFromResourceName(string resourceName)
    {
        var tail = ExtractIdFromResourceName(resourceName);
        if (string.IsNullOrEmpty(tail)) return string.Empty;

        var childSeparator = tail.LastIndexOf('~');
        return childSeparator < 0 || childSeparator >= tail.Length - 1
            ? tail
            : tail[(childSeparator + 1)..];
    }

    /// <summary>
    /// Null or any name outside the three known ones maps to Unknown.
    /// </summary>
    public static AdsEntityStatus ToEntityStatus(string? googleStatus)
        => googleStatus?.Trim().ToUpperInvariant() switch
        {
            "ENABLED" => AdsEntityStatus.Active,
            "PAUSED" => AdsEntityStatus.Paused,
            "REMOVED" => AdsEntityStatus.Removed,
            _ => AdsEntityStatus.Unknown
        };

    /// <summary>
    /// Paused, Unknown and every other status are sent as PAUSED.
    /// </summary>
    public static string ToGoogleStatus(AdsEntityStatus status)
        => status switch
        {
            AdsEntityStatus.Active => "ENABLED",
            AdsEntityStatus.Removed => "REMOVED",
            _ => "PAUSED"
        };

    /// <summary>
    /// PERFORMANCE_MAX maps to Shopping and DEMAND_GEN to Display. Null or unknown channels default
    /// to Search, so several channels share one objective.
    /// </summary>
    public static AdsObjective ToObjective(string? channelType)
        => channelType?.Trim().ToUpperInvariant() switch
        {
            "SEARCH" => AdsObjective.Search,
            "SHOPPING" => AdsObjective.Shopping,
            "PERFORMANCE_MAX" => AdsObjective.Shopping,
            "DISPLAY" => AdsObjective.Display,
            "VIDEO" => AdsObjective.Video,
            "MULTI_CHANNEL" => AdsObjective.Mixed,
            "DEMAND_GEN" => AdsObjective.Display,
            _ => AdsObjective.Search
        };

    /// <summary>
    /// The objective is not read; every value gives SEARCH.
    /// </summary>
    public static string ToChannelType(AdsObjective objective) => "SEARCH";

    /// <summary>
    /// Only Daily is accepted; any other budget type throws NotSupportedException.
    /// </summary>
    public static string ToBudgetPeriod(AdsBudgetType budgetType)
    {
        return budgetType switch
        {
            AdsBudgetType.Daily => "DAILY",
            _ => throw new NotSupportedException("Google Ads chỉ hỗ trợ ngân sách theo ngày cho chiến dịch tìm kiếm.")
        };
    }

    /// <summary>
    /// Start is the first second of the day and ToGoogleEndDateTime uses the last second, so a
    /// one-day range covers the whole day.
    /// </summary>
    public static string ToGoogleStartDateTime(DateOnly date) => $"{date:yyyy-MM-dd} 00:00:00";

    public static string ToGoogleEndDateTime(DateOnly date) => $"{date:yyyy-MM-dd} 23:59:59";

    public static DateOnly? ParseGoogleDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var normalized = value.Trim();
        // Drops anything after the first space, so a date-time such as a campaign start_date_time
        // reduces to its date part.
        var spaceIndex = normalized.IndexOf(' ');
        if (spaceIndex > 0) normalized = normalized[..spaceIndex];

        // Tries the dashed form first, then the compact eight-digit form, then culture-dependent
        // parsing. Returns null when all three fail.
        if (DateOnly.TryParseExact(normalized, "yyyy-MM-dd", out var iso)) return iso;
        if (DateOnly.TryParseExact(normalized, "yyyyMMdd", out var compact)) return compact;
        if (DateOnly.TryParse(normalized, out var parsed)) return parsed;

        return null;
    }

    /// <summary>
    /// Null or an unrecognized name gives null instead of a default day.
    /// </summary>
    public static DayOfWeek? ToDayOfWeek(string? googleDayOfWeek)
        => googleDayOfWeek?.Trim().ToUpperInvariant() switch
        {
            "MONDAY" => DayOfWeek.Monday,
            "TUESDAY" => DayOfWeek.Tuesday,
            "WEDNESDAY" => DayOfWeek.Wednesday,
            "THURSDAY" => DayOfWeek.Thursday,
            "FRIDAY" => DayOfWeek.Friday,
            "SATURDAY" => DayOfWeek.Saturday,
            "SUNDAY" => DayOfWeek.Sunday,
            _ => null
        };

    /// <summary>
    /// Accepts names with or without underscores, e.g. FORTY_FIVE and FortyFive both give 45. ZERO,
    /// null or anything unknown gives 0.
    /// </summary>
    public static int ToMinute(string? googleMinuteOfHour)
        => googleMinuteOfHour?.Trim().ToUpperInvariant().Replace("_", string.Empty) switch
        {
            "FIFTEEN" => 15,
            "THIRTY" => 30,
            "FORTYFIVE" => 45,
            _ => 0
        };

    /// <summary>
    /// Every named DayOfWeek has a case, so only an out-of-range integer cast to DayOfWeek reaches
    /// the throw.
    /// </summary>
    public static DayOfWeekEnum.Types.DayOfWeek ToGoogleDayOfWeek(DayOfWeek dayOfWeek)
        => dayOfWeek switch
        {
            DayOfWeek.Monday => DayOfWeekEnum.Types.DayOfWeek.Monday,
            DayOfWeek.Tuesday => DayOfWeekEnum.Types.DayOfWeek.Tuesday,
            DayOfWeek.Wednesday => DayOfWeekEnum.Types.DayOfWeek.Wednesday,
            DayOfWeek.Thursday => DayOfWeekEnum.Types.DayOfWeek.Thursday,
            DayOfWeek.Friday => DayOfWeekEnum.Types.DayOfWeek.Friday,
            DayOfWeek.Saturday => DayOfWeekEnum.Types.DayOfWeek.Saturday,
            DayOfWeek.Sunday => DayOfWeekEnum.Types.DayOfWeek.Sunday,
            _ => throw new ArgumentOutOfRangeException(nameof(dayOfWeek), dayOfWeek, "Thứ trong tuần không hợp lệ.")
        };

    /// <summary>
    /// Only quarter-hour values are accepted; e.g. 20 throws ArgumentOutOfRangeException.
    /// </summary>
    public static MinuteOfHourEnum.Types.MinuteOfHour ToGoogleMinute(int minute)
        => minute switch
        {
            0 => MinuteOfHourEnum.Types.MinuteOfHour.Zero,
            15 => MinuteOfHourEnum.Types.MinuteOfHour.Fifteen,
            30 => MinuteOfHourEnum.Types.MinuteOfHour.Thirty,
            45 => MinuteOfHourEnum.Types.MinuteOfHour.FortyFive,
            _ => throw new ArgumentOutOfRangeException(nameof(minute), minute, "Google chỉ nhận phút 0, 15, 30 hoặc 45.")
        };

    /// <summary>
    /// Unknown match types give null so callers can skip them.
    /// </summary>
    public static AdsKeywordMatchType? ToKeywordMatchType(string? googleMatchType)
        => googleMatchType?.Trim().ToUpperInvariant() switch
        {
            "EXACT" => AdsKeywordMatchType.Exact,
            "PHRASE" => AdsKeywordMatchType.Phrase,
            "BROAD" => AdsKeywordMatchType.Broad,
            _ => null
        };

    /// <summary>
    /// A platform match type outside these three throws.
    /// </summary>
    public static KeywordMatchTypeEnum.Types.KeywordMatchType ToGoogleKeywordMatchType(AdsKeywordMatchType matchType)
        => matchType switch
        {
            AdsKeywordMatchType.Exact => KeywordMatchTypeEnum.Types.KeywordMatchType.Exact,
            AdsKeywordMatchType.Phrase => KeywordMatchTypeEnum.Types.KeywordMatchType.Phrase,
            AdsKeywordMatchType.Broad => KeywordMatchTypeEnum.Types.KeywordMatchType.Broad,
            _ => throw new ArgumentOutOfRangeException(nameof(matchType), matchType, "Kiểu khớp từ khoá không hợp lệ với Google Ads.")
        };

    /// <summary>
    /// Translates a Google SDK enum name such as <c>ExplorerAutoOptimized</c> into the Platform
    /// wire form <c>EXPLORER_AUTO_OPTIMIZED</c>. Google's "not set" sentinels are canonicalized
    /// to null.
    /// </summary>
    public static string? ToPlatformEnumName(string? sdkEnumName)
    {
        var name = sdkEnumName?.Trim();
        if (string.IsNullOrEmpty(name)) return null;

        if (string.Equals(name, "Unspecified", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Puts an underscore before each upper-case letter that follows a non-upper one, e.g.
        // ExplorerAutoOptimized gives EXPLORER_AUTO_OPTIMIZED. Runs of capitals stay together, so
        // "CPCBid" gives "CPCBID".
        var normalized = new System.Text.StringBuilder(name.Length + 8);
        for (var index = 0; index < name.Length; index++)
        {
            var character = name[index];
            if (index > 0 && char.IsUpper(character) && !char.IsUpper(name[index - 1]))
            {
                normalized.Append('_');
            }

            normalized.Append(char.ToUpperInvariant(character));
        }

        return normalized.ToString();
    }
}
