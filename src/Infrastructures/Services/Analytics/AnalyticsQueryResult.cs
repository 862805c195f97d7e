using System.Diagnostics;
using Dapper;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Microsoft.Data.SqlClient;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Kết quả thực thi truy vấn BI: một đoạn dòng đã phân trang (kèm tổng số dòng) và hàng tổng
/// không phụ thuộc phân trang. Các giá trị đã map về mã API; phần trăm đã làm tròn ba chữ số.
/// </summary>
public sealed class AnalyticsQueryResult
{
    public List<Dictionary<string, object?>> Rows { get; init; } = new();

    public int TotalRows { get; init; }

    public Dictionary<string, object?> Totals { get; init; } = new();

    /// <summary>Các chỉ số chẩn đoán đọc từ tập kết quả riêng sau hàng tổng.</summary>
    public Dictionary<string, long> Diagnostics { get; init; } = new();

    public long ElapsedMs { get; init; }
}

/// <summary>
/// Thực thi <see cref="AnalyticsQueryPlan"/> trên read-only replica: tham số hóa; một lần
/// round-trip duy nhất cho mọi tập kết quả; đọc gọn bằng Dapper.
/// </summary>
public sealed class AnalyticsQueryExecutor : IAnalyticsQueryExecutor
{
    private readonly AnalyticsMcpSettings _settings;

    public AnalyticsQueryExecutor(AnalyticsMcpSettings settings) => _settings = settings;

    public async Task<AnalyticsQueryResult> ExecuteAsync(AnalyticsQueryPlan plan, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();

        var parameters = new DynamicParameters();
        foreach (var param in plan.Parameters)
            parameters.Add(param.Name, param.Value, param.DbType, size: param.Size,
                precision: param.Precision, scale: param.Scale);

        await using var connection = new SqlConnection(_settings.ReadConnectionString);
        var command = new CommandDefinition(
            commandText: plan.Sql,
            parameters: parameters,
            transaction: null,
            commandTimeout: 30,
            commandType: null,
            flags: CommandFlags.Buffered,
            cancellationToken: cancellationToken);

        // Result sets are read in a fixed order: grouped rows and their count (only when the plan
        // has groups), then the totals row, then diagnostics (only when the plan lists them). The
        // SQL must emit them in exactly this order.
        await using var multi = await connection.QueryMultipleAsync(command);

        var rows = new List<Dictionary<string, object?>>();
        var totalRows = 0;
        if (plan.HasGroups)
        {
            foreach (var raw in await multi.ReadAsync())
                rows.Add(Map((IDictionary<string, object?>)raw, plan.RowColumns, plan));
            // The count comes from its own single-row result set, so it can exceed Rows.Count when
            // the query is paged.
            totalRows = await multi.ReadSingleAsync<int>();
        }

        // A missing totals row gives empty totals, not an exception.
        var rawTotals = (IDictionary<string, object?>?)await multi.ReadSingleOrDefaultAsync();
        var totals = rawTotals is null
            ? new Dictionary<string, object?>()
            : Map(rawTotals, plan.TotalColumns, plan);

        // Without groups the totals row is the only row, so it is copied in as the result's single
        // row and the count is 1.
        if (!plan.HasGroups)
        {
            rows.Add(new Dictionary<string, object?>(totals));
            totalRows = 1;
        }

        var diagnostics = new Dictionary<string, long>(StringComparer.Ordinal);
        if (plan.DiagnosticColumns.Count > 0)
        {
            // Every listed diagnostic code gets a value; a missing row, missing column or null
            // reads as 0.
            var rawDiag = (IDictionary<string, object?>?)await multi.ReadSingleOrDefaultAsync();
            foreach (var (alias, code) in plan.DiagnosticColumns)
                diagnostics[code] = rawDiag is not null && rawDiag.TryGetValue(alias, out var value)
                    && value is not null && value is not DBNull
                    ? Convert.ToInt64(value)
                    : 0L;
        }

        return new AnalyticsQueryResult
        {
            Rows = rows,
            Totals = totals,
            TotalRows = totalRows,
            Diagnostics = diagnostics,
            ElapsedMs = sw.ElapsedMilliseconds,
        };
    }

    private static Dictionary<string, object?> Map(
        IDictionary<string, object?> raw,
        IReadOnlyList<AnalyticsOutputColumn> columns,
        AnalyticsQueryPlan plan)
    {
        var dict = new Dictionary<string, object?>(columns.Count, StringComparer.Ordinal);
        foreach (var column in columns)
        {
            // A column absent from the raw row maps to null rather than failing.
            raw.TryGetValue(column.Alias, out var value);
            if (value is DBNull) value = null;
            if (value is not null)
            {
                // Percentiles are rounded to three decimals, e.g. 12.34567 becomes 12.346.
                if (column.IsPercentile)
                    value = decimal.Round(Convert.ToDecimal(value), 3);
                else if (column.Kind == AnalyticsOutputKind.HistogramBin && plan.Histogram is not null)
                {
                    // The raw value is a bin index into the plan's histogram, and it is replaced
                    // by that bin's label. An index outside Bins throws.
                    var index = Convert.ToInt32(value);
                    value = plan.Histogram.Bins[index].Label;
                }
            }
            // Output keys are the API codes, not the SQL aliases.
            dict[column.Code] = value;
        }
        return dict;
    }
}
