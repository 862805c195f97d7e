/*
 * Sorts franchise leads by how many Vietnam calendar days have passed since their last activity,
 * and builds backlog tables for them. Rows projects each lead to its status, province and
 * last-activity time, and Build turns those rows into an overall aging matrix, per-province aging
 * matrices and per-province status counts. WhereIdle, WhereProvince and WhereOpen are query
 * filters that use the same day boundaries, province keys and open rule as Build, so a filtered
 * list matches a table cell. All day arithmetic uses a fixed +7 hour offset.
 */
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Kích thước lead bị kẹt lâu (backlog): nhóm số ngày không có hoạt động và bộ lọc tương ứng.
/// Thời điểm hoạt động cuối tính bằng COALESCE(UpdatedTime, CreatedTime).
/// </summary>
public static class FranchiseLeadBacklog
{
    /// <summary>
    /// Province key used for leads whose code is null or empty. ProvinceRank sorts it last.
    /// </summary>
    public const string NoProvinceCode = "chua-ro";
    public const string NoProvinceName = "Chưa rõ tỉnh";

    /// <summary>
    /// Culture-aware comparer, so province names with Vietnamese diacritics sort in Vietnamese
    /// alphabetical order.
    /// </summary>
    private static readonly StringComparer VietnameseOrder = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("vi-VN"), false);
    private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    /// <summary>
    /// The ranges are contiguous and have no gaps, so every non-negative day count falls into
    /// exactly one bucket. The last bucket has no upper bound.
    /// </summary>
    public static readonly IReadOnlyList<FranchiseLeadBacklogBucket> Buckets =
    [
        new("d0", "D0", 0, 0),
        new("d1", "D1", 1, 1),
        new("d2", "D2", 2, 2),
        new("d3", "D3–D7", 3, 7),
        new("d8", "D8–D14", 8, 14),
        new("d15", "D15–D30", 15, 30),
        new("d31", "D30+", 31, null),
    ];

    public static bool IsOpen(FranchiseLeadStatus status) => (int)status is not ((int)FranchiseLeadStatus.Converted or (int)FranchiseLeadStatus.Lost);

    public static string ProvinceKey(string? provinceCode) => string.IsNullOrEmpty(provinceCode) ? NoProvinceCode : provinceCode;

    /// <summary>
    /// Counts whole calendar days, not 24-hour spans. Activity at 23:00 yesterday in Vietnam gives
    /// 1. Future stamps are clamped to 0. A lead with no activity gets int.MaxValue, which lands in
    /// the open-ended last bucket.
    /// </summary>
    public static int DaysAgo(DateTimeOffset? lastActivity, DateTimeOffset now) => lastActivity is { } stamp
        ? Math.Max(0, (Today(now) - stamp.ToOffset(VietnamOffset).Date).Days)
        : int.MaxValue;

    /// <summary>Gán số ngày không có hoạt động vào nhóm cố định; mọi nhóm đều dùng chung cách đo.</summary>
    public static int BucketIndex(int daysAgo)
    {
        for (var i = 0; i < Buckets.Count; i++)
        {
            if (daysAgo >= Buckets[i].MinDays && (Buckets[i].MaxDays is not { } max || daysAgo <= max)) return i;
        }

        // This fallback is reached only for negative input, which DaysAgo never produces.
        return Buckets.Count - 1;
    }

    public static IQueryable<FranchiseLead> WhereIdle(IQueryable<FranchiseLead> query, int? minDays, int? maxDays, DateTimeOffset now)
    {
        if (minDays is > 0)
        {
            // For minDays = 3, before is the start of the day two days ago. Activity earlier than
            // that is at least three calendar days old. Leads with no activity stamp count as
            // idle, as in DaysAgo.
            var before = StartOfDay(now, minDays.Value - 1);
            query = query.Where(x => (x.UpdatedTime ?? x.CreatedTime) == null || (x.UpdatedTime ?? x.CreatedTime) < before);
        }

        if (maxDays is >= 0)
        {
            // For maxDays = 7, activity on or after the start of the day seven days ago gives at
            // most seven days. Null stamps fail this comparison, so those leads are excluded
            // whenever an upper bound is set.
            var from = StartOfDay(now, maxDays.Value);
            query = query.Where(x => (x.UpdatedTime ?? x.CreatedTime) >= from);
        }

        return query;
    }

    public static IQueryable<FranchiseLead> WhereProvince(IQueryable<FranchiseLead> query, string provinceKey)
    {
        // Keeps the same null-or-empty rule as ProvinceKey, so the "chua-ro" key selects the same
        // leads the tables group under it.
        return provinceKey == NoProvinceCode
            ? query.Where(x => x.ProvinceCode == null || x.ProvinceCode == "")
            : query.Where(x => x.ProvinceCode == provinceKey);
    }

    /// <summary>
    /// Query form of IsOpen that can be used inside a database query.
    /// </summary>
    public static IQueryable<FranchiseLead> WhereOpen(IQueryable<FranchiseLead> query) => query.Where(x => (int)x.Status != (int)FranchiseLeadStatus.Converted && (int)x.Status != (int)FranchiseLeadStatus.Lost);

    public static IQueryable<FranchiseLeadBacklogRow> Rows(IQueryable<FranchiseLead> query) => query
        .Select(x => new FranchiseLeadBacklogRow(x.Status, x.ProvinceCode, x.ProvinceName, x.UpdatedTime ?? x.CreatedTime));

    public static FranchiseLeadBacklogItem Build(IReadOnlyCollection<FranchiseLeadBacklogRow> rows, DateTimeOffset now)
    {
        var statuses = FranchiseLeadStatusRules.DisplayOrder;
        var openStatuses = statuses.Where(IsOpen).ToList();
        // Names are built from all rows, not only open ones. The per-province aging tables below
        // only use keys that are present here, so the names[g.Key] lookups always succeed.
        var names = rows.GroupBy(r => ProvinceKey(r.ProvinceCode)).ToDictionary(g => g.Key, g => ProvinceName(g.Key, g.Select(r => r.ProvinceName)));
        var open = rows.Where(r => IsOpen(r.Status)).Select(r => new Cell(r.Status, ProvinceKey(r.ProvinceCode), BucketIndex(DaysAgo(r.LastActivity, now)))).ToList();

        return new FranchiseLeadBacklogItem
        {
            Columns = Buckets.Select(b => new FranchiseLeadBacklogColumnItem { Key = b.Key, Label = b.Label, MinDays = b.MinDays, MaxDays = b.MaxDays }).ToList(),
            Statuses = statuses.Select(s => new FranchiseLeadBacklogStatusItem { Value = (int)s, Name = s.GetDescription(), IsOpen = IsOpen(s) }).ToList(),
            Aging = AgingTable(null, null, open, openStatuses, true),
            AgingByProvince = open.GroupBy(c => c.Province).Select(g => AgingTable(g.Key, names[g.Key], g.ToList(), openStatuses, false))
                .OrderBy(t => ProvinceRank(t.ProvinceCode))
                .ThenByDescending(t => t.Total)
                .ThenBy(t => t.ProvinceName, VietnameseOrder)
                .ToList(),
            ByProvince = rows.GroupBy(r => ProvinceKey(r.ProvinceCode)).Select(g => ProvinceRow(g.Key, names[g.Key], g.ToList(), statuses))
                .OrderBy(r => ProvinceRank(r.ProvinceCode))
                .ThenByDescending(r => r.Total)
                .ThenBy(r => r.ProvinceName, VietnameseOrder)
                .ToList(),
            ByProvinceTotal = ProvinceRow(null, "Tổng", rows.ToList(), statuses),
            GeneratedAt = now,
        };
    }

    private static DateTime Today(DateTimeOffset now) => now.ToOffset(VietnamOffset).Date;
    private static DateTimeOffset StartOfDay(DateTimeOffset now, int daysAgo) => new(Today(now).AddDays(-daysAgo), VietnamOffset);

    /// <summary>
    /// The lower rank sorts earlier.
    /// </summary>
    private static int ProvinceRank(string? key) => key switch
    {
        NoProvinceCode => 2,
        "khac" => 1,
        _ => 0,
    };

    private static string ProvinceName(string key, IEnumerable<string?> snapshots)
    {
        if (key == NoProvinceCode) return NoProvinceName;
        if (key == "khac") return "Tỉnh, thành khác";
        var catalog = FranchiseLeadOptions.Provinces.FirstOrDefault(p => p.Code == key);
        if (catalog is not null) return catalog.Name;
        // Falls back to the most frequent trimmed name stored on the leads. On a tie, the name
        // seen first wins because ordering is stable. If there are no usable names, the raw key is
        // returned.
        return snapshots.Where(n => !string.IsNullOrWhiteSpace(n)).GroupBy(n => n!.Trim()).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? key;
    }

    private static FranchiseLeadAgingTableItem AgingTable(string? provinceCode, string? provinceName, IReadOnlyCollection<Cell> cells, IReadOnlyList<FranchiseLeadStatus> openStatuses, bool keepEmptyRows)
    {
        var rows = openStatuses.Select(s =>
        {
            var counts = Enumerable.Range(0, Buckets.Count).Select(i => cells.Count(c => c.Status == s && c.Bucket == i)).ToList();
            return new FranchiseLeadAgingRowItem { Status = (int)s, StatusName = s.GetDescription(), Counts = counts, Total = counts.Sum() };
        }).Where(r => keepEmptyRows || r.Total > 0).ToList();
        // Column totals are counted from the cells directly, so dropping empty status rows does
        // not change them.
        var bucketCounts = Enumerable.Range(0, Buckets.Count).Select(i => cells.Count(c => c.Bucket == i)).ToList();
        return new FranchiseLeadAgingTableItem { ProvinceCode = provinceCode, ProvinceName = provinceName, Rows = rows, Counts = bucketCounts, Total = bucketCounts.Sum() };
    }

    private static FranchiseLeadProvinceRowItem ProvinceRow(string? provinceCode, string provinceName, IReadOnlyCollection<FranchiseLeadBacklogRow> rows, IReadOnlyList<FranchiseLeadStatus> statuses) => new()
    {
        ProvinceCode = provinceCode,
        ProvinceName = provinceName,
        Counts = statuses.Select(s => rows.Count(r => r.Status == s)).ToList(),
        Open = rows.Count(r => IsOpen(r.Status)),
        Total = rows.Count,
    };

    /// <summary>
    /// One open lead reduced to its status, province key and bucket index.
    /// </summary>
    private sealed record Cell(FranchiseLeadStatus Status, string Province, int Bucket);
}
