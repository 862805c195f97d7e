using System.Globalization;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;

// Logic thống kê thuần: tổng hợp theo đơn vị, sắp xếp và lọc người trên cùng một tập dòng.
// Không phụ thuộc ADO/EF — chỉ LINQ-to-Objects.
namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>
/// Pure in-memory statistics over one set of reader rows; every method works on LINQ-to-Objects and
/// touches no database.
/// </summary>
public static class InternalNewsStatsCalculator
{
    public const string NoAgencyName = "Không thuộc đơn vị";

    // Status key (param từ FE).
    public const string StatusUnread = "unread";
    public const string StatusUnacknowledged = "unacknowledged";
    public const string StatusAll = "all";

    // So sánh tên theo bảng chữ cái tiếng Việt, không phân biệt hoa thường.
    private static readonly CompareInfo VietnameseCompare = CultureInfo.GetCultureInfo("vi-VN").CompareInfo;

    /// <summary>
    /// Null names compare as empty, so they sort ahead of any non-empty name rather than throwing.
    /// </summary>
    public static int CompareNames(string? a, string? b) =>
        VietnameseCompare.Compare(a ?? string.Empty, b ?? string.Empty, CompareOptions.IgnoreCase);

    // Rỗng/khoảng trắng hoặc một trong các status key đã biết.
    public static bool IsKnownStatus(string? status) =>
        string.IsNullOrWhiteSpace(status) ||
        status == StatusUnread || status == StatusUnacknowledged || status == StatusAll;

    // Tổng hợp theo đơn vị. Sắp xếp: có đơn vị trước, rồi `UnreadCount` giảm dần, rồi tên đơn vị.
    public static List<InternalNewsStatsAgencyItem> ByAgency(IEnumerable<InternalNewsStatsPersonItem> people)
    {
        // Grouping on a nullable key puts all readers without a unit into one group whose
        // AgencyName is taken from its first row.
        var agencies = people.GroupBy(p => p.AgencyId)
            .Select(g => new InternalNewsStatsAgencyItem
            {
                AgencyId = g.Key,
                AgencyName = g.First().AgencyName,
                TargetCount = g.Count(),
                ReadCount = g.Count(p => p.FirstReadAt.HasValue),
                UnreadCount = g.Count(p => !p.FirstReadAt.HasValue),
                AcknowledgedCount = g.Count(p => p.AcknowledgedAt.HasValue)
            })
            .ToList();
        // Units come first, then the unit with the most unread readers, then unit name, so the
        // worst-read units head the summary sheet.
        agencies.Sort((x, y) =>
        {
            if (x.AgencyId.HasValue != y.AgencyId.HasValue)
                return x.AgencyId.HasValue ? -1 : 1;
            var c = y.UnreadCount.CompareTo(x.UnreadCount);
            return c != 0 ? c : CompareNames(x.AgencyName, y.AgencyName);
        });
        return agencies;
    }

    /// <summary>
    /// UserId is the final tie-break, so two readers with the same unit and full name still get a
    /// fixed order.
    /// </summary>
    public static void SortPeople(List<InternalNewsStatsPersonItem> people) => people.Sort((x, y) =>
    {
        // Có đơn vị trước, rồi tên đơn vị, họ tên, cuối cùng UserId.
        if (x.AgencyId.HasValue != y.AgencyId.HasValue)
            return x.AgencyId.HasValue ? -1 : 1;
        var c = CompareNames(x.AgencyName, y.AgencyName);
        if (c != 0)
            return c;
        c = CompareNames(x.FullName, y.FullName);
        return c != 0 ? c : x.UserId.CompareTo(y.UserId);
    });

    // Lọc danh sách người theo trạng thái, đơn vị và từ khoá.
    public static List<InternalNewsStatsPersonItem> Filter(
        IEnumerable<InternalNewsStatsPersonItem> people, string? status, int? agencyId, string? keyword)
    {
        // Any status other than "all" or "unacknowledged", including null or empty, falls through
        // to the unread filter.
        IEnumerable<InternalNewsStatsPersonItem> filtered = status switch
        {
            StatusAll => people,
            StatusUnacknowledged => people.Where(p => !p.AcknowledgedAt.HasValue),
            _ => people.Where(p => !p.FirstReadAt.HasValue)
        };

        // `agencyId = 0` = "Không thuộc đơn vị".
        if (agencyId.HasValue)
            filtered = agencyId == 0
                ? filtered.Where(p => p.AgencyId is null)
                : filtered.Where(p => p.AgencyId == agencyId);

        // The keyword is trimmed first, so a whitespace-only keyword applies no filter; full names
        // match under the current culture, user names ordinally.
        var q = keyword?.Trim();
        if (!string.IsNullOrEmpty(q))
            filtered = filtered.Where(p =>
                p.FullName.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                p.UserName.Contains(q, StringComparison.OrdinalIgnoreCase));

        return filtered.ToList();
    }

    // Nhãn trạng thái cho một người.
    public static string StatusLabel(InternalNewsStatsPersonItem person, bool requireAcknowledgement)
    {
        // Acknowledgement is checked before the read date, so an acknowledged reader with no read
        // time still shows as acknowledged.
        if (person.AcknowledgedAt.HasValue && requireAcknowledgement) return "Đã xác nhận";
        if (!person.FirstReadAt.HasValue) return "Chưa đọc";
        return requireAcknowledgement ? "Đã đọc, chưa xác nhận" : "Đã đọc";
    }
}
