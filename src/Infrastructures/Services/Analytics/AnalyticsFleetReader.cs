/*
 * Loads active vehicles from the analytics warehouse and aggregates them in memory.
 * ReadActiveAsync returns every active vehicle with its agency's branch; Summarize then groups
 * that list by the requested dimension codes. For each group and for the whole list it computes
 * the requested metric codes. DimensionValue supplies each grouping value, MetricValue computes
 * each figure, and KeyComparer orders the group rows. Unknown dimension or metric codes throw
 * ArgumentOutOfRangeException rather than being skipped.
 */
using System.Collections;
using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Microsoft.Data.SqlClient;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Một dòng <c>analytics.DimVehicle</c> — grain bảng <c>doi_xe</c> (một dòng = một xe đang hoạt động).</summary>
public sealed class AnalyticsFleetVehicle
{
    public string VehicleCode { get; init; } = string.Empty;
    public int AgencyId { get; init; }
    public int? BranchId { get; init; }
    public string? Model { get; init; }
    public decimal? MaxPayloadKg { get; init; }
    public byte PayloadBasis { get; init; }
}

/// <summary>Đọc các xe đang hoạt động từ <c>analytics.DimVehicle</c>.</summary>
public sealed class AnalyticsFleetReader : IAnalyticsFleetReader
{
    /// <summary>
    /// The LEFT JOIN keeps vehicles whose agency has no DimAgency row, and BranchId is null for
    /// them.
    /// </summary>
    private const string Sql = """
        SELECT v.VehicleCode, v.AgencyId, ag.BranchId, v.Model, v.MaxPayloadKg, v.PayloadBasis
        FROM analytics.DimVehicle v
        LEFT JOIN analytics.DimAgency ag ON ag.AgencyId = v.AgencyId
        WHERE v.IsActive = 1
        ORDER BY v.AgencyId, v.VehicleCode;
        """;

    private readonly AnalyticsMcpSettings _settings;

    public AnalyticsFleetReader(AnalyticsMcpSettings settings)
    {
        _settings = settings;
    }

    public async Task<IReadOnlyList<AnalyticsFleetVehicle>> ReadActiveAsync(CancellationToken cancellationToken)
    {
        // A new connection is created per call and disposed when the method returns; Dapper opens
        // it for the query.
        await using SqlConnection connection = new(_settings.ReadConnectionString);
        // Columns are mapped to AnalyticsFleetVehicle properties by name, and the command times
        // out after 30 seconds.
        IEnumerable<AnalyticsFleetVehicle> rows = await connection.QueryAsync<AnalyticsFleetVehicle>(
            new CommandDefinition(Sql, commandTimeout: 30, cancellationToken: cancellationToken));
        return rows.ToList();
    }
}

/// <summary>
/// Cộng chỉ tiêu cho các chiều của nhóm doi_xe. Không có so_kg / so_doanh_thu.
/// </summary>
public static class AnalyticsFleetSummary
{
    /// <summary>
    /// Giá trị của một chiều trên một xe. Chiều ngoài danh sách bị coi là lỗi gọi.
    /// </summary>
    public static object? DimensionValue(AnalyticsFleetVehicle v, string code) => code switch
    {
        "buu_cuc" => v.AgencyId > 0 ? v.AgencyId : null,
        "chi_nhanh" => v.BranchId,
        "tai_trong_dang_ky" => v.MaxPayloadKg.HasValue ? decimal.ToInt32(decimal.Truncate(v.MaxPayloadKg.Value)) : null,
        "xe_ma" => v.VehicleCode,
        "mau_xe" => v.Model,
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Chiều không có ở bảng doi_xe."),
    };

    /// <summary>
    /// The weights list holds only vehicles with a declared payload, so for payloads 1000, 1500 and
    /// one missing: so_xe = 3, tong_tai_trong_kg = 2500, tai_trong_bq_kg = 1250, and
    /// so_xe_chua_khai_tai_trong = 1.
    /// </summary>
    public static object? MetricValue(IReadOnlyCollection<AnalyticsFleetVehicle> group, string code)
    {
        List<decimal> weights = group.Where(v => v.MaxPayloadKg.HasValue).Select(v => v.MaxPayloadKg!.Value).ToList();
        return code switch
        {
            "so_xe" => (long)group.Count,
            // Chỉ cộng những xe đã khai tải trọng.
            "tong_tai_trong_kg" => weights.Count == 0 ? null : weights.Sum(),
            "tai_trong_bq_kg" => weights.Count == 0 ? null : Math.Round(weights.Average(), 3),
            "so_xe_chua_khai_tai_trong" => (long)group.Count(v => !v.MaxPayloadKg.HasValue),
            _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Chỉ tiêu không có ở bảng doi_xe."),
        };
    }

    public static (List<Dictionary<string, object?>> rows, Dictionary<string, object?> totals) Summarize(
        IReadOnlyList<AnalyticsFleetVehicle> vehicles, IReadOnlyList<string> groupBy, IReadOnlyList<string> metrics)
    {
        List<Dictionary<string, object?>> rows = vehicles.GroupBy(v => string.Join('\u001f', groupBy.Select(d => Convert.ToString(DimensionValue(v, d), System.Globalization.CultureInfo.InvariantCulture) ?? "\0")))
            .Select(g =>
            {
                // Every member of a group has the same key string, so the first vehicle's typed
                // values stand for the whole group.
                List<KeyValuePair<string, object?>> keys = groupBy.Select(d => new KeyValuePair<string, object?>(d, DimensionValue(g.First(), d))).ToList();
                return (keys, g.ToList());
            })
            .OrderBy(x => x.Item1, KeyComparer.Instance)
            .Select(x => Totals(x.Item2, x.Item1))
            .ToList();

        // The totals row carries no dimension keys, and its metrics are recomputed over all
        // vehicles, so its average is not an average of the group averages.
        return (rows, Totals(vehicles.ToList(), Array.Empty<KeyValuePair<string, object?>>()));

        Dictionary<string, object?> Totals(IReadOnlyCollection<AnalyticsFleetVehicle> group, IEnumerable<KeyValuePair<string, object?>> keys)
        {
            // Metrics are written after the keys, so a metric code equal to a dimension code
            // overwrites that dimension's value.
            Dictionary<string, object?> entry = new(StringComparer.Ordinal);
            foreach ((string k, object? value) in keys)
            {
                entry[k] = value;
            }
            foreach (string metric in metrics)
            {
                entry[metric] = MetricValue(group, metric);
            }

            return entry;
        }
    }

    /// <summary>
    /// Orders key lists position by position. Nulls sort first, ints compare numerically (agency 9
    /// before 10), and everything else compares as ordinal invariant strings.
    /// </summary>
    private sealed class KeyComparer : IComparer<List<KeyValuePair<string, object?>>>
    {
        public static readonly KeyComparer Instance = new();

        public int Compare(List<KeyValuePair<string, object?>>? x, List<KeyValuePair<string, object?>>? y)
        {
            // Both lists come from the same groupBy and so have equal length; equal values at
            // every position return 0.
            for (int i = 0; i < Math.Min(x!.Count, y!.Count); i++)
            {
                object? a = x[i].Value;
                object? b = y[i].Value;
                int c = a switch
                {
                    null => b is null ? 0 : -1,
                    _ when b is null => 1,
                    int ai when b is int bi => ai.CompareTo(bi),
                    _ => string.CompareOrdinal(Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(b, System.Globalization.CultureInfo.InvariantCulture)),
                };
                if (c != 0)
                {
                    return c;
                }
            }

            return 0;
        }
    }
}
