/*
 * Turns a smart-table request's search object and pagination into an immutable report filter, or
 * returns false with a Vietnamese error message. TryParse reads each key through Read, ReadInt,
 * ReadString and ReadDay, checks ranges in turn, and sets every property through private init
 * setters. Calendar days are worked out at a fixed UTC+7 offset. Missing dates therefore default
 * to the current month in that zone, and the bounds cover whole days there.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

using System.Globalization;

using Lada.Framework.DTO.SmartTable;

using Newtonsoft.Json.Linq;

/// <summary>
/// Parsed input for the order-revenue report.
/// </summary>
public sealed class OrderRevenueDimensionFilter
{
    /// <summary>
    /// A fixed offset with no daylight rule. It is used both to find today's date and to turn
    /// parsed days into bounds.
    /// </summary>
    public static readonly TimeSpan VietNam = TimeSpan.FromHours(7);

    public DateTimeOffset FromDate { get; private init; }

    public DateTimeOffset ToDate { get; private init; }

    public int? AgencyId { get; private init; }

    public int? ManagerId { get; private init; }

    public int AddressType { get; private init; } = 1;

    public int? CityId { get; private init; }

    public string Keyword { get; private init; }

    public int? Dimension { get; private init; }

    public int? Key { get; private init; }

    public int StatusGroup { get; private init; }

    public int PageIndex { get; private init; } = 1;

    public int PageSize { get; private init; } = 20;

    private const int MaxKeywordLength = 200;
    public const int MaxPageSize = 500;

    /// <summary>
    /// Returns false at the first failed check, leaving filter null. With no dates given, the range
    /// runs from the 1st of today's month at UTC+7 to that month's last day. For example, on the
    /// 15th of a 30-day month, it runs from the 1st to the 30th.
    /// </summary>
    public static bool TryParse(SmartTableParam param, DateTimeOffset now, out OrderRevenueDimensionFilter filter, out string error)
    {
        filter = null;
        error = string.Empty;

        JObject search = param?.Search?.PredicateObject;

        DateOnly fromDate;
        DateOnly toDate;
        try
        {
            DateTimeOffset vietNamNow = now.ToOffset(VietNam);
            DateOnly today = DateOnly.FromDateTime(vietNamNow.DateTime);
            DateOnly monthStart = new(today.Year, today.Month, 1);
            fromDate = ReadDay(search, "FromDate") ?? monthStart;
            toDate = ReadDay(search, "ToDate") ?? monthStart.AddMonths(1).AddDays(-1);

            if (toDate < fromDate)
            {
                error = "Từ ngày phải trước hoặc bằng đến ngày.";
                return false;
            }

            // Rejects any end day 12 months or more after the start day. The widest accepted range
            // is the 1st of a month through the last day of the eleventh month after it.
            if (toDate >= fromDate.AddMonths(12))
            {
                error = "Mỗi lần xem tối đa 12 tháng — hãy thu hẹp khoảng thời gian.";
                return false;
            }

            // Builds the bounds early and discards them so that values near DateOnly.MaxValue
            // throw here. AddDays(1) can overflow, and the catch turns that into an error instead
            // of an exception when the filter is built.
            _ = StartOf(fromDate);
            _ = StartOf(toDate).AddDays(1);
        }
        catch (ArgumentOutOfRangeException)
        {
            error = "Ngày không hợp lệ.";
            return false;
        }

        int addressType = ReadInt(search, "AddressType") ?? 1;
        if (addressType is not 1 and not 2)
        {
            error = "Loại địa chỉ phải là 1 (điểm lấy) hoặc 2 (điểm giao).";
            return false;
        }

        int? dimension = ReadInt(search, "Dimension");
        if (dimension.HasValue && dimension.Value is not (1 or 2 or 3))
        {
            error = "Chiều báo cáo phải là 1 (bưu cục), 2 (nhóm) hoặc 3 (phường/xã).";
            return false;
        }

        int statusGroup = ReadInt(search, "StatusGroup") ?? 0;
        if (statusGroup is < 0 or > 4)
        {
            error = "Nhóm trạng thái phải từ 0 (tất cả) tới 4.";
            return false;
        }

        // Trims first and then cuts to 200 characters. A whitespace-only keyword becomes empty and
        // is later stored as null.
        string keyword = ReadString(search, "Keyword")?.Trim();
        if (keyword?.Length > MaxKeywordLength)
        {
            keyword = keyword[..MaxKeywordLength];
        }

        int pageIndex = param?.Pagination?.PageIndex ?? 1;
        int pageSize = param?.Pagination?.PageSize ?? 20;

        // ToDate is the last whole second of the end day at UTC+7. AgencyId and CityId drop zero
        // and negatives, while ManagerId keeps -1 and above. A page size below 1 becomes 20, and
        // anything above 500 becomes 500.
        filter = new OrderRevenueDimensionFilter
        {
            FromDate = StartOf(fromDate),
            ToDate = StartOf(toDate).AddDays(1).AddSeconds(-1),
            AgencyId = Positive(ReadInt(search, "AgencyId")),
            ManagerId = ReadInt(search, "ManagerId") is >= -1 and var mid ? mid : null,
            AddressType = addressType,
            CityId = Positive(ReadInt(search, "CityId")),
            Keyword = string.IsNullOrEmpty(keyword) ? null : keyword,
            Dimension = dimension,
            Key = ReadInt(search, "Key"),
            StatusGroup = statusGroup,
            PageIndex = pageIndex < 1 ? 1 : pageIndex,
            PageSize = pageSize < 1 ? 20 : Math.Min(pageSize, MaxPageSize),
        };

        return true;
    }

    private static DateTimeOffset StartOf(DateOnly day)
    {
        return new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), VietNam);
    }

    private static int? Positive(int? value)
    {
        return value is > 0 ? value : null;
    }

    /// <summary>
    /// Matches keys case-insensitively and treats a null search, a missing key, JSON null and
    /// undefined alike as absent.
    /// </summary>
    private static JToken Read(JObject search, string key)
    {
        JToken token = search?.GetValue(key, StringComparison.OrdinalIgnoreCase);
        return token is null || token.Type is JTokenType.Null or JTokenType.Undefined ? null : token;
    }

    private static string ReadString(JObject search, string key)
    {
        return Read(search, key) is JValue { Value: not null } value
            ? Convert.ToString(value.Value, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Integers outside the int range, floats, booleans and unparsable strings all give null, so
    /// the caller's default applies instead of an error.
    /// </summary>
    private static int? ReadInt(JObject search, string key)
    {
        JToken token = Read(search, key);
        return token?.Type switch
        {
            JTokenType.Integer => (long)token is >= int.MinValue and <= int.MaxValue
                ? (int)(long)token
                : null,
            JTokenType.String => int.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : null,
            _ => null,
        };
    }

    /// <summary>
    /// Json.NET may already have parsed a date into a DateTime or DateTimeOffset. Strings are
    /// parsed with RoundtripKind so that a Z or an offset is honoured. The day is taken at UTC+7,
    /// so 20:00 UTC becomes 03:00 on the next day.
    /// </summary>
    private static DateOnly? ReadDay(JObject search, string key)
    {
        JToken token = Read(search, key);
        DateTimeOffset? value = token switch
        {
            JValue { Value: DateTimeOffset dto } => dto,
            JValue { Value: DateTime dt } => FromDateTime(dt),
            JValue sv when sv.Type == JTokenType.String && DateTime.TryParse((string)sv, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt) => FromDateTime(dt),
            _ => null,
        };

        return value.HasValue
            ? DateOnly.FromDateTime(value.Value.ToOffset(VietNam).DateTime)
            : null;
    }

    /// <summary>
    /// Unspecified times are taken as already being at UTC+7. Local and UTC kinds keep their own
    /// offset through the DateTimeOffset constructor.
    /// </summary>
    private static DateTimeOffset FromDateTime(DateTime dt)
    {
        return dt.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(dt, VietNam) : new DateTimeOffset(dt);
    }
}
