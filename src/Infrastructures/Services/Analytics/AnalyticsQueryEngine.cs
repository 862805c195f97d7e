/*
 * Turns an analytics request into one parameterized SQL batch, plus a plan describing the result
 * sets that batch returns. Build first checks every request field against the topic's catalog
 * entries and collects all problems as issues; if any remain, only the issues are returned.
 * Otherwise it writes a filtered base CTE and either a histogram chain or a metric chain (pair,
 * rank, percentile), and appends the page, group-count, total and diagnostic statements. Caller
 * values reach the SQL only as parameters (From, To, fN_M, wbN, wlN, Skip, Take). ParseOrderBy
 * must emit the same dN/oN/mN/hb aliases that Build and DimColumn generate.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Dịch một truy vấn đã qua catalog thành một câu SQL tham số hoá.
/// Bên này hoàn toàn tin catalog — nó tự viết mọi biểu thức và mã định danh; truy vấn của người gọi chỉ tới đây sau khi đã qua
/// <see cref="AnalyticsCatalog"/> nên không có đường nào nhét biểu thức do người gọi viết vào câu lệnh.
/// </summary>
public static class AnalyticsQueryEngine
{
    public const int CommandTimeoutSeconds = 30;

    /// <summary>Số giá trị tối đa của một bộ lọc chiều.</summary>
    public const int MaxFilterValues = 500;

    /// <summary>Tổng giá trị lọc tối đa của một lời gọi, cộng mọi chiều lọc lại.</summary>
    public const int MaxTotalFilterValues = 1000;

    /// <summary>Tối đa bao nhiêu mốc kg người gọi tự chỉ (mỗi mốc vẫn ≤ <see cref="MaxWeightBinKg"/>).</summary>
    public const int MaxWeightBins = 20;

    /// <summary>
    /// Upper bound for page. Skip is computed in long and clamped, so page 1,000,000 with a large
    /// page_size cannot overflow Int32.
    /// </summary>
    public const int MaxPage = 1_000_000;

    /// <summary>
    /// Serves both as the length limit for text filter values and as the Size of their parameter,
    /// so every accepted value fits its declared parameter.
    /// </summary>
    public const int MaxTextFilterLength = 110;

    /// <summary>
    /// With at most three decimals, a threshold up to 100000.000 needs nine digits, which fits the
    /// Precision 12 / Scale 3 of the wbN parameters.
    /// </summary>
    public const decimal MaxWeightBinKg = 100_000m;

    /// <summary>
    /// The regex admits only the strict 4-2-2 digit shape, and TryParseExact then rejects
    /// impossible days such as 2025-02-30; both checks must pass.
    /// </summary>
    private static readonly Regex DateValue = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Admits weeks 01–53 only. Whether week 53 exists in that year is checked separately in
    /// ConvertFilterValue.
    /// </summary>
    private static readonly Regex WeekValue = new(@"^\d{4}-W(0[1-9]|[1-4]\d|5[0-3])$", RegexOptions.CultureInvariant);
    private static readonly Regex MonthValue = new(@"^\d{4}-(0[1-9]|1[0-2])$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Shape accepted for "string" dimensions: 1–16 ASCII letters or digits, with no separators.
    /// </summary>
    private static readonly Regex CodeValue = new(@"^[0-9A-Za-z]{1,16}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Guards every catalog column name that is spliced into SQL text (date, weight-bin, pair-key
    /// and percentile columns). A leading letter followed by letters or digits rules out brackets,
    /// spaces and dots.
    /// </summary>
    private static readonly Regex Identifier = new(@"^[A-Za-z][A-Za-z0-9]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Runs in two phases. Validation appends to issues and keeps going, so the caller sees every
    /// bad field at once, while catalog inconsistencies throw InvalidOperationException. Generation
    /// runs only when no issue was recorded.
    /// </summary>
    public static AnalyticsQueryBuildResult Build(AnalyticsQueryRequest request)
    {
        // Tool không đụng DB khi câu hỏi sai hoặc nội suy giá trị vào SQL; tool chỉ thấy giá trị qua tham số.
        AnalyticsTopic? topic = AnalyticsCatalog.FindTopic(request.TopicCode);
        // A missing topic or one without a fact table throws rather than becoming an issue,
        // because it points at tool wiring and not at the caller's input.
        if (topic?.FactTable is null)
            throw new InvalidOperationException($"Chủ đề {request.TopicCode} chưa có bảng fact — tool gọi nhầm engine.");
        var issues = new List<AnalyticsQueryIssue>();
        var warnings = new List<string>();

        // Both dates are parsed independently so a bad from_date and a bad to_date are reported
        // together.
        DateOnly? from = ParseDate(request.FromDate, "from_date", issues);
        DateOnly? to = ParseDate(request.ToDate, "to_date", issues);
        if (from is not null && to is not null)
        {
            // The range is counted inclusively: 2025-01-01 to 2025-01-31 gives 31 - 0 + 1 = 31
            // days. The size check runs only when the order is valid.
            if (from > to) issues.Add(Issue("INVALID_PARAM", "to_date", "to_date phải cùng ngày hoặc sau from_date."));
            else if (to.Value.DayNumber - from.Value.DayNumber + 1 > AnalyticsCatalog.MaxDateRangeDays)
                issues.Add(Issue("RANGE_TOO_LARGE", "to_date", $"Khoảng {to.Value.DayNumber - from.Value.DayNumber + 1} ngày vượt giới hạn {AnalyticsCatalog.MaxDateRangeDays} ngày một lời gọi — tách thành nhiều lời gọi."));
        }

        // A blank date_field falls back to the topic default; a given code is trimmed and then
        // matched ordinally and case-sensitively.
        string dateCode = string.IsNullOrWhiteSpace(request.DateField) ? topic.DefaultDateField : request.DateField.Trim();
        AnalyticsDateField? dateField = topic.DateFields.FirstOrDefault(f => string.Equals(f.Code, dateCode, StringComparison.Ordinal));
        // An unknown code is the caller's fault and becomes an issue. A known field whose column
        // fails Identifier is a catalog fault and throws.
        if (dateField is null)
            issues.Add(Issue("INVALID_PARAM", "date_field", $"date_field \"{request.DateField}\" không có — nhận: {string.Join(", ", topic.DateFields.Select(f => f.Code))}."));
        else if (!Identifier.IsMatch(dateField.Column))
            throw new InvalidOperationException($"Cột ngày catalog không hợp lệ: {dateField.Column}");

        AnalyticsHistogram? histogram = null;
        // When histogram_of is blank, histogram stays null and the normal metric path is used.
        if (!string.IsNullOrWhiteSpace(request.HistogramOf))
        {
            histogram = topic.Histograms.FirstOrDefault(h => string.Equals(h.Code, request.HistogramOf.Trim(), StringComparison.Ordinal));
            if (histogram is null)
                issues.Add(Issue("INVALID_PARAM", "histogram_of",
                    topic.Histograms.Count > 0
                        ? $"histogram_of \"{request.HistogramOf}\" không có — nhận: {string.Join(", ", topic.Histograms.Select(h => h.Code))}."
                        : $"{topic.Tool} không có phân bố nào."));
        }

        // Only a non-empty list counts as custom; null or [] uses the catalog defaults. Custom
        // labels come from BinLabels even if validation recorded issues, since those issues stop
        // the build anyway.
        bool customWeightBins = request.WeightBins is { Count: > 0 };
        IReadOnlyList<decimal> weightBins = customWeightBins ? ValidateWeightBins(request.WeightBins!, issues) : AnalyticsCatalog.DefaultWeightBinsKg;
        IReadOnlyList<string> weightBinLabels = customWeightBins ? BinLabels(weightBins) : AnalyticsCatalog.DefaultWeightBinLabels;

        var groupDims = new List<AnalyticsDimension>();
        IReadOnlyList<string> groupBy = request.GroupBy ?? Array.Empty<string>();
        // Each entry is trimmed, a null entry becomes an empty code, and the field name keeps its
        // index (group_by[2]) for the issue.
        for (int i = 0; i < groupBy.Count; i++)
        {
            string code = groupBy[i]?.Trim() ?? string.Empty;
            AnalyticsDimension? dim = ResolveDimension(topic, code, $"group_by[{i}]", request.ExposePersonCodes, issues);
            if (dim is null) continue;
            // The same catalog dimension requested twice is grouped once and only produces a
            // warning.
            if (groupDims.Contains(dim)) warnings.Add($"group_by nhắc \"{code}\" hai lần — chỉ nhóm một lần.");
            else groupDims.Add(dim);
        }
        // Counted after de-duplication, so repeated codes do not push a request over the limit.
        if (groupDims.Count > AnalyticsCatalog.MaxGroupByCount)
            issues.Add(Issue("TOO_MANY_GROUPS", "group_by", $"group_by có {groupDims.Count} chiều, tối đa {AnalyticsCatalog.MaxGroupByCount}."));

        var metrics = new List<AnalyticsMetric>();
        IReadOnlyList<string> metricCodes = request.Metrics ?? Array.Empty<string>();
        // In histogram mode the metrics list stays empty; the histogram statements produce their
        // own pair and item counts.
        if (histogram is not null)
        {
            if (metricCodes.Count > 0) warnings.Add($"metrics bị bỏ qua khi có histogram_of: phân bố luôn trả {histogram.PairCountCode} và {histogram.ItemCountCode}.");
        }
        else
        {
            // An empty metrics list means the topic's default metrics.
            if (metricCodes.Count == 0) metricCodes = topic.DefaultMetrics;
            for (int i = 0; i < metricCodes.Count; i++)
            {
                string code = metricCodes[i]?.Trim() ?? string.Empty;
                AnalyticsMetric? metric = topic.Metrics.FirstOrDefault(m => string.Equals(m.Code, code, StringComparison.Ordinal));
                if (metric is null)
                    issues.Add(Issue("UNKNOWN_METRIC", $"metrics[{i}]", UnknownMessage(topic, code, "chỉ tiêu")));
                else if (metric.DirectTable is not null)
                    issues.Add(Issue("INVALID_PARAM", $"metrics[{i}]", $"\"{code}\" là chỉ tiêu của bảng {metric.DirectTable} (không theo kỳ) — gọi {topic.Tool} với table=\"{metric.DirectTable}\"."));
                else
                {
                    // Every accepted metric needs either an aggregate expression or a percentile;
                    // AggregateSql depends on this.
                    if (metric.Sql is null && metric.Percentile is null)
                        throw new InvalidOperationException($"Chỉ tiêu {topic.Code}.{metric.Code} chưa có biểu thức SQL.");
                    // Ranking reads pb.[pv], which only PairCte produces, so a ranking metric must
                    // also be per-pair.
                    if (metric.RanksPairs && !metric.PerPair)
                        throw new InvalidOperationException($"Chỉ tiêu {topic.Code}.{metric.Code} cần hạng cặp nhưng không phải chỉ tiêu hai tầng.");
                    if (metrics.Contains(metric)) warnings.Add($"metrics nhắc \"{code}\" hai lần — chỉ tính một lần.");
                    else metrics.Add(metric);
                }
            }
        }

        // Holds filter parameters first. From and To are inserted at the front later, and the
        // weight-bin, Skip and Take parameters are appended.
        var parameters = new List<AnalyticsSqlParameter>();
        // One entry per accepted filter: the dimension, the parameter names for its non-null
        // values, and whether NULL also matches.
        var chosenFilters = new List<(AnalyticsDimension Dim, List<string> Names, bool AllowNull)>();
        var filterCodes = new List<string>();
        if (request.Filters is not null)
        {
            // Advances only for accepted filters and names parameters f{filter}_{value}; for
            // example, the third value of the first accepted filter becomes @f0_2.
            int filterIndex = 0;
            foreach ((string rawCode, object? rawValue) in request.Filters)
            {
                // The trimmed key is used both for the dimension lookup and in the field path of
                // any issue (filters.code).
                string code = rawCode?.Trim() ?? string.Empty;
                string field = $"filters.{code}";
                AnalyticsDimension? dim = ResolveDimension(topic, code, field, request.ExposePersonCodes, issues);
                if (dim is null)
                    continue;
                // Returns null for object or nested values, and a list that may contain null
                // elements otherwise.
                List<object?>? values = FlattenFilterValues(rawValue);
                if (values is null)
                    issues.Add(Issue("INVALID_PARAM", field, "Giá trị lọc phải là một giá trị hoặc mảng giá trị (không nhận object)."));
                else if (values.Count == 0)
                    issues.Add(Issue("INVALID_PARAM", field, "Mảng giá trị lọc rỗng."));
                else if (values.Count > MaxFilterValues)
                    issues.Add(Issue("INVALID_PARAM", field, $"Tối đa {MaxFilterValues} giá trị một bộ lọc."));
                else
                {
                    var names = new List<string>();
                    bool allowNull = false;
                    bool ok = true;
                    for (int vi = 0; vi < values.Count; vi++)
                    {
                        // A null element adds no parameter; it switches on the IS NULL branch that
                        // FromWhere emits for this filter.
                        if (values[vi] is null) { allowNull = true; continue; }
                        AnalyticsSqlParameter? p = ConvertFilterValue(dim, values[vi]!, $"f{filterIndex}_{vi}", weightBinLabels, $"{field}[{vi}]", issues);
                        // A bad value marks the whole filter as rejected, but the loop continues
                        // so each bad value gets its own issue.
                        if (p is null) ok = false;
                        else if (!names.Contains(p.Name)) { parameters.Add(p); names.Add(p.Name); }
                    }
                    if (ok)
                    {
                        chosenFilters.Add((dim, names, allowNull));
                        filterCodes.Add(dim.Code);
                        filterIndex++;
                    }
                }
            }
        }

        // Counts parameters across all filters. Three filters of 400 values each pass the 500
        // per-filter limit but give 1200 > 1000, which is rejected.
        if (parameters.Count > MaxTotalFilterValues)
            issues.Add(Issue("INVALID_PARAM", "filters", $"filters có {parameters.Count} giá trị, tối đa {MaxTotalFilterValues} cho mọi chiều cộng lại — thu hẹp bộ lọc hoặc nhóm thay vì lọc."));

        if (request.Page < 1 || request.Page > MaxPage) issues.Add(Issue("INVALID_PARAM", "page", $"page phải từ 1 tới {MaxPage}."));
        if (request.PageSize < 1 || request.PageSize > AnalyticsCatalog.MaxResultRowsCap) issues.Add(Issue("INVALID_PARAM", "page_size", $"page_size phải từ 1 tới {AnalyticsCatalog.MaxResultRowsCap} (mặc định {AnalyticsCatalog.DefaultResultRows})."));

        // Parsed after groups and metrics are resolved, because sort aliases are derived from
        // their positions in those lists.
        List<OrderItem> orderItems = ParseOrderBy(request.OrderBy, groupDims, metrics, histogram, issues);

        // Every null case here has already added an issue. The explicit checks let the compiler
        // treat these values as non-null below.
        if (issues.Count > 0 || dateField is null || from is null || to is null)
            return new AnalyticsQueryBuildResult { Issues = issues };

        // The wbN/wlN parameters are added only when some weight-bin expression will reference
        // them, whether from grouping or from filtering.
        bool usesWeightBin = groupDims.Any(IsWeightBin) || chosenFilters.Any(c => IsWeightBin(c.Dim));
        if (customWeightBins && !usesWeightBin)
            warnings.Add($"weight_bins chỉ có tác dụng khi group_by hoặc filters có {string.Join(" / ", topic.Dimensions.Where(IsWeightBin).Select(d => d.Code))} — đã bỏ qua.");

        // Date column references are qualified with the fact alias f. BinCount is the number of
        // thresholds; the CASE uses one more label for its ELSE.
        var context = new SqlContext(topic, "f." + dateField.Column, weightBins.Count);
        // A dimension that is both grouped and filtered is warned about once.
        foreach (string code in groupDims.Select(d => d.Code).Concat(filterCodes).Distinct())
        {
            // First cannot fail here, because every code came from topic.Dimensions.
            AnalyticsDimension dim = topic.Dimensions.First(d => d.Code == code);
            if (dim.Status != AnalyticsFieldStatus.Full && dim.Note is not null)
                warnings.Add($"{dim.Code} ({StatusWord(dim.Status)}): {dim.Note}");
        }
        foreach (AnalyticsMetric metric in metrics.Where(m => m.Status != AnalyticsFieldStatus.Full))
            warnings.Add($"{metric.Code} ({StatusWord(metric.Status)}): {metric.Definition}");

        // From and To are passed as midnight DateTime values typed Date. Inserting them at the
        // front keeps them first in the list.
        parameters.Insert(0, new AnalyticsSqlParameter { Name = "From", Value = from.Value.ToDateTime(TimeOnly.MinValue), DbType = DbType.Date });
        parameters.Insert(1, new AnalyticsSqlParameter { Name = "To", Value = to.Value.ToDateTime(TimeOnly.MinValue), DbType = DbType.Date });
        if (usesWeightBin)
        {
            // Ngưỡng và nhãn luôn đi qua tham số trái lại nội suy chữ vào SQL — catalog vẫn là nguồn của sự thật về cấu trúc (cột, số nhóm), tham số giữ literal ra khỏi vùng lệnh.
            for (int i = 0; i < weightBins.Count; i++) parameters.Add(new AnalyticsSqlParameter { Name = $"wb{i}", Value = weightBins[i], DbType = DbType.Decimal, Precision = 12, Scale = 3 });
            // For custom bins BinLabels returns one label more than there are thresholds. With
            // [10, 50] this gives wb0=10, wb1=50 and wl0="0-10", wl1="10-50", wl2="50+", matching
            // the ELSE @wl2 branch.
            for (int i = 0; i < weightBinLabels.Count; i++) parameters.Add(new AnalyticsSqlParameter { Name = $"wl{i}", Value = weightBinLabels[i], DbType = DbType.String, Size = 32 });
        }

        // Groups are aliased d0, d1, and so on. A weight-bin group also gets o{i}, a numeric bin
        // index, so sorting follows the bin order rather than label text, where "100-500" would
        // come before "20-100".
        var dims = groupDims.Select((d, i) => new DimColumn(d, $"d{i}", IsWeightBin(d) ? $"o{i}" : null)).ToList();
        // The position in this list decides each percentile's q{i} column, which is used by both
        // PercentileCte and AggregateSql.
        var percentiles = metrics.Where(m => m.Percentile is not null).ToList();

        // The CTE text is repeated at the head of each statement because a CTE is visible only to
        // the statement that declares it.
        string baseCte = BuildBaseCte(context, dims, chosenFilters);
        // Includes the o{i} sort aliases, so the sort index is grouped and selected together with
        // its label.
        string groupCols = string.Join(", ", dims.SelectMany(c => c.GroupAliases).Select(Bracket));
        var sql = new StringBuilder();
        var rowColumns = new List<AnalyticsOutputColumn>();
        var totalColumns = new List<AnalyticsOutputColumn>();
        bool hasGroups = histogram is not null || dims.Count > 0;
        // Built only from generated aliases, so no caller text reaches ORDER BY. It is non-empty
        // whenever it is used: a histogram always sorts by hb and every group dimension is
        // appended.
        string orderBy = string.Join(", ", orderItems.Select(o => Bracket(o.SortAlias) + (o.Descending ? " DESC" : " ASC")));

        // In histogram mode the batch holds three statements: a paged page of (groups, bin) rows,
        // the number of such rows for paging, and overall totals.
        if (histogram is not null)
        {
            string histogramCte = BuildHistogramCtes(context, dateField, histogram, dims);
            string keyPrefix = dims.Count == 0 ? string.Empty : groupCols + ", ";
            sql.Append("WITH ").Append(baseCte).Append(", ").Append(histogramCte).AppendLine();
            // hp counts pairs in each bin and hi sums their row counts, cast to bigint before
            // summing.
            sql.Append("SELECT ").Append(keyPrefix).Append("[hb], COUNT(*) AS [hp], SUM(CAST([n] AS bigint)) AS [hi] FROM binned GROUP BY ").Append(keyPrefix)
               .Append("[hb] ORDER BY ").Append(orderBy).AppendLine(" OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY;");
            sql.Append("WITH ").Append(baseCte).Append(", ").Append(histogramCte).AppendLine()
               .Append("SELECT COUNT(*) FROM (SELECT 1 AS [x] FROM binned GROUP BY ").Append(keyPrefix).AppendLine("[hb]) g;");
            // Totals read pairs directly, so they cover every group and bin regardless of the
            // requested page.
            sql.Append("WITH ").Append(baseCte).Append(", ").Append(histogramCte).AppendLine()
               .AppendLine("SELECT COUNT(*) AS [hp], SUM(CAST([n] AS bigint)) AS [hi] FROM pairs;");
            // The o{i} sort columns are selected but not listed among the output columns, so
            // readers of the plan ignore them.
            rowColumns.AddRange(dims.Select(c => new AnalyticsOutputColumn { Alias = c.Alias, Code = c.Dim.Code, Kind = AnalyticsOutputKind.Dimension }));
            rowColumns.Add(new AnalyticsOutputColumn { Alias = "hb", Code = histogram.BinCode, Kind = AnalyticsOutputKind.HistogramBin });
            rowColumns.Add(new AnalyticsOutputColumn { Alias = "hp", Code = histogram.PairCountCode, Kind = AnalyticsOutputKind.HistogramCount });
            rowColumns.Add(new AnalyticsOutputColumn { Alias = "hi", Code = histogram.ItemCountCode, Kind = AnalyticsOutputKind.HistogramCount });
            totalColumns.Add(new AnalyticsOutputColumn { Alias = "hp", Code = histogram.PairCountCode, Kind = AnalyticsOutputKind.HistogramCount });
            totalColumns.Add(new AnalyticsOutputColumn { Alias = "hi", Code = histogram.ItemCountCode, Kind = AnalyticsOutputKind.HistogramCount });
        }
        else
        {
            // Percentile metrics become MAX([q{i}]) because the window function puts the same
            // value on every row of a group; other metrics use their catalog aggregate.
            string selects = string.Join(", ", metrics.Select((m, i) => $"{AggregateSql(m, percentiles)} AS [m{i}]"));
            bool perPair = metrics.Any(m => m.PerPair);
            bool ranksPairs = metrics.Any(m => m.RanksPairs);
            // With no groups the batch contains only the totals statement, without a page query or
            // a count query.
            if (hasGroups)
            {
                string resultCte = MetricCtes(context, baseCte, dims, perPair, ranksPairs, percentiles, out string resultSource);
                sql.Append("WITH ").AppendLine(resultCte);
                sql.Append("SELECT ").Append(groupCols).Append(", ").Append(selects).Append(" FROM ").Append(resultSource).Append(" GROUP BY ").Append(groupCols)
                   .Append(" ORDER BY ").Append(orderBy).AppendLine(" OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY;");
                // Counting over base gives the same group count as the metric chain, because pb,
                // pr and pct add columns but never add or remove rows.
                sql.Append("WITH ").AppendLine(baseCte).Append("SELECT COUNT(*) FROM (SELECT 1 AS [x] FROM base GROUP BY ").Append(groupCols).AppendLine(") g;");
            }

            // Totals reuse the metric chain with no dimensions, so every window partitions over
            // the whole filtered set.
            string totalCte = MetricCtes(context, baseCte, Array.Empty<DimColumn>(), perPair, ranksPairs, percentiles, out string totalSource);
            sql.Append("WITH ").AppendLine(totalCte).Append("SELECT ").Append(selects).Append(" FROM ").Append(totalSource).AppendLine(";");
            rowColumns.AddRange(dims.Select(c => new AnalyticsOutputColumn { Alias = c.Alias, Code = c.Dim.Code, Kind = AnalyticsOutputKind.Dimension }));
            // Rows and totals share the same mN aliases and metric codes.
            var metricOutputs = metrics.Select((m, i) => new AnalyticsOutputColumn { Alias = $"m{i}", Code = m.Code, Kind = AnalyticsOutputKind.Metric, IsPercentile = m.Percentile is not null }).ToList();
            rowColumns.AddRange(metricOutputs);
            totalColumns.AddRange(metricOutputs);
        }

        // Diagnostic expressions are aliased x0, x1, and so on, and mapped back to their catalog
        // keys. Their query applies the same date range and filters but joins only the topic's
        // diagnostic joins.
        var diagnostics = topic.Diagnostics.Select((kv, i) => new KeyValuePair<string, string>($"x{i}", kv.Key)).ToList();
        if (diagnostics.Count > 0)
            sql.Append("SELECT ")
               .Append(string.Join(", ", topic.Diagnostics.Select((kv, i) => $"{kv.Value} AS [x{i}]")))
               .Append(FromWhere(context, topic.DiagnosticJoins, chosenFilters))
               .AppendLine(";");

        int pageStart = request.Page, pageStop = request.PageSize;
        // Skip = (page - 1) * page_size, computed in long; for example page 3 with size 100 skips
        // 200 rows. Values above Int32 are clamped.
        parameters.Add(new AnalyticsSqlParameter { Name = "Skip", Value = (int)Math.Min(int.MaxValue, (long)(pageStart - 1) * pageStop), DbType = DbType.Int32 });
        parameters.Add(new AnalyticsSqlParameter { Name = "Take", Value = pageStop, DbType = DbType.Int32 });
        return new AnalyticsQueryBuildResult
        {
            Plan = new AnalyticsQueryPlan
            {
                Topic = topic,
                DateField = dateField,
                From = from.Value,
                To = to.Value,
                GroupBy = groupDims,
                Metrics = metrics,
                Histogram = histogram,
                WeightBinsKg = weightBins,
                WeightBinLabels = weightBinLabels,
                CustomWeightBins = customWeightBins,
                UsesWeightBins = usesWeightBin,
                FilterCodes = filterCodes,
                Page = pageStart,
                PageSize = pageStop,
                HasGroups = hasGroups,
                Sql = sql.ToString(),
                Parameters = parameters,
                RowColumns = rowColumns,
                TotalColumns = totalColumns,
                DiagnosticColumns = diagnostics,
                OrderBy = orderItems.Where(o => o.Code is not null).Select(o => new KeyValuePair<string, bool>(o.Code!, o.Descending)).ToList(),
                Warnings = warnings
            }
        };
    }

    /// <summary>
    /// Used only on generated aliases and on names that passed Identifier.
    /// </summary>
    private static string Bracket(string alias) => "[" + alias + "]";

    /// <summary>
    /// A "bin" dimension that carries its own Sql is an ordinary bucket with catalog labels. Only a
    /// bin without Sql is driven by the kg thresholds.
    /// </summary>
    private static bool IsWeightBin(AnalyticsDimension d) => d.Type == "bin" && d.Sql is null;

    /// <summary>
    /// The {date} placeholder is replaced with the chosen date column (f.Column), so one catalog
    /// expression serves every date field.
    /// </summary>
    private static string DimensionSql(SqlContext ctx, AnalyticsDimension d)
    {
        if (IsWeightBin(d)) return WeightBinSql(ctx, d, true);
        if (d.Sql is null) throw new InvalidOperationException($"Chiều {ctx.Topic.Code}.{d.Code} chưa có biểu thức SQL.");
        return d.Sql.Replace("{date}", ctx.DateColumn, StringComparison.Ordinal);
    }

    /// <summary>Biểu thức gán một hàng vào mức cân — một số duy nhất từ catalog, ngưỡng trong SQL là tham số <c>@wbN</c>.</summary>
    private static string WeightBinSql(SqlContext ctx, AnalyticsDimension d, bool labels)
    {
        if (!Identifier.IsMatch(d.Column)) throw new InvalidOperationException($"Cột mức cân catalog không hợp lệ: {d.Column}");
        string col = "f." + d.Column;
        var sql = new StringBuilder("CASE WHEN ").Append(col).Append(" IS NULL THEN NULL");
        // Bounds are inclusive and checked in order. With two thresholds the expression reads CASE
        // WHEN f.W IS NULL THEN NULL WHEN f.W <= @wb0 THEN @wl0 WHEN f.W <= @wb1 THEN @wl1 ELSE
        // @wl2 END, so a value of exactly 10 with wb0=10 lands in "0-10". With labels false it
        // yields 0, 1 or 2 instead.
        for (int i = 0; i < ctx.BinCount; i++)
            sql.Append(" WHEN ").Append(col).Append(" <= @wb").Append(i).Append(" THEN ").Append(labels ? "@wl" + i : i.ToString(CultureInfo.InvariantCulture));
        sql.Append(" ELSE ").Append(labels ? "@wl" + ctx.BinCount : ctx.BinCount.ToString(CultureInfo.InvariantCulture)).Append(" END");
        return sql.ToString();
    }

    /// <summary>Dùng alias và khoá cố định trong catalog; tuyệt đối không thêm tên nhận từ người gọi.</summary>
    private static string JoinSql(AnalyticsJoin join) => join switch
    {
        AnalyticsJoin.SourceAgency => " LEFT JOIN analytics.DimAgency sa ON sa.AgencyId = f.SourceAgencyId",
        AnalyticsJoin.DestAgency => " LEFT JOIN analytics.DimAgency da ON da.AgencyId = f.DestAgencyId",
        AnalyticsJoin.Agency => " LEFT JOIN analytics.DimAgency ag ON ag.AgencyId = f.AgencyId",
        AnalyticsJoin.Vehicle => " LEFT JOIN analytics.DimVehicle vh ON vh.VehicleCode = f.VehicleCode",
        _ => string.Empty,
    };

    /// <summary>
    /// base keeps every fact column (f.*) and adds one aliased column per group, plus the numeric
    /// sort column for weight bins. Filters are applied here, so every later CTE sees only filtered
    /// rows.
    /// </summary>
    private static string BuildBaseCte(SqlContext ctx, IReadOnlyList<DimColumn> dims, IReadOnlyList<(AnalyticsDimension Dim, List<string> Names, bool AllowNull)> filters)
    {
        var sql = new StringBuilder("base AS (SELECT f.*");
        foreach (DimColumn dim in dims)
        {
            sql.Append(", ").Append(DimensionSql(ctx, dim.Dim)).Append(" AS ").Append(Bracket(dim.Alias));
            if (dim.SortAlias is not null) sql.Append(", ").Append(WeightBinSql(ctx, dim.Dim, false)).Append(" AS ").Append(Bracket(dim.SortAlias));
        }
        return sql.Append(FromWhere(ctx, dims.Select(c => c.Dim.Join), filters)).Append(')').ToString();
    }

    /// <summary>FROM + JOIN + WHERE dùng chung cho nhóm, tổng phân bố và chẩn đoán.</summary>
    private static string FromWhere(SqlContext ctx, IEnumerable<AnalyticsJoin> extraJoins, IReadOnlyList<(AnalyticsDimension Dim, List<string> Names, bool AllowNull)> filters)
    {
        var sql = new StringBuilder(" FROM ").Append(ctx.Topic.FactTable).Append(" f");
        // Joins needed by groups and filters are merged, de-duplicated and ordered by enum value,
        // so each alias is joined once and in a stable order.
        foreach (AnalyticsJoin join in extraJoins.Concat(filters.Select(f => f.Dim.Join)).Where(j => j != AnalyticsJoin.None).Distinct().OrderBy(j => j))
            sql.Append(JoinSql(join));
        // Both ends of the date range are inclusive.
        sql.Append(" WHERE ").Append(ctx.DateColumn).Append(" >= @From AND ").Append(ctx.DateColumn).Append(" <= @To");
        if (ctx.Topic.RowFilterSql is not null) sql.Append(" AND (").Append(ctx.Topic.RowFilterSql).Append(')');
        // Filters are ANDed together, while the values within one filter are ORed. For values a
        // and b plus null the clause is (expr IN (@f0_0, @f0_1) OR expr IS NULL). A null-only
        // filter becomes (expr IS NULL).
        foreach ((AnalyticsDimension dim, var names, bool allowNull) in filters)
        {
            // The filter compares the dimension's expression, not a raw column, so a weight-bin
            // filter matches the computed label against the label parameters.
            string valueSql = DimensionSql(ctx, dim);
            sql.Append(" AND (");
            if (names.Count > 0) sql.Append(valueSql).Append(" IN (").Append(string.Join(", ", names.Select(n => "@" + n))).Append(')');
            if (names.Count > 0 && allowNull) sql.Append(" OR ");
            if (allowNull) sql.Append(valueSql).Append(" IS NULL");
            sql.Append(')');
        }
        return sql.ToString();
    }

    /// <summary>
    /// Chains pb, then pr, then pct, each reading the one before. final names the last CTE and
    /// becomes the FROM of the outer SELECT; with none of them it stays "base".
    /// </summary>
    private static string MetricCtes(SqlContext ctx, string baseCte, IReadOnlyList<DimColumn> dims, bool perPair, bool ranksPairs, IReadOnlyList<AnalyticsMetric> percentiles, out string final)
    {
        string sql = baseCte;
        final = "base";
        if (perPair)
        {
            sql += ", " + PairCte(ctx.Topic, dims);
            final = "pb";
        }
        if (ranksPairs)
        {
            sql += ", " + PairRankCte(dims);
            final = "pr";
        }
        if (percentiles.Count > 0)
        {
            sql += ", " + PercentileCte(percentiles, dims, final);
            final = "pct";
        }
        return sql;
    }

    /// <summary>Gom mỗi cặp về một giá trị — SUM ... OVER (...) và chỉ giữ giá trị ở dòng đầu của cặp khi nó dương. Khoá cặp là tên cột catalog (đã kiểm).</summary>
    private static string PairCte(AnalyticsTopic topic, IReadOnlyList<DimColumn> dims)
    {
        // Every pair-key column is identifier-checked before it is bracketed into the partition
        // list.
        if (topic.PairKeyColumns.Count == 0 || string.IsNullOrWhiteSpace(topic.PairValueSql))
            throw new InvalidOperationException($"Chủ đề {topic.Code} có chỉ tiêu hai tầng nhưng thiếu khoá cặp / biểu thức giá trị cặp.");
        foreach (string key in topic.PairKeyColumns)
            if (!Identifier.IsMatch(key)) throw new InvalidOperationException($"Khoá cặp catalog không hợp lệ: {key}");
        // Pairs are partitioned within each group, so one pair seen under two groups counts once
        // in each.
        string partition = string.Join(", ", dims.SelectMany(c => c.GroupAliases).Concat(topic.PairKeyColumns).Select(Bracket));
        // Example: a pair with three rows whose values are 2, 3 and 0 gets pn=5 on every row, and
        // only its row with prn=1 carries pv=5; a pair totalling 0 has pv NULL everywhere. ORDER
        // BY (SELECT NULL) may pick any row because pn is the same on all of them.
        return "pb AS (SELECT p0.*, CASE WHEN p0.[prn] = 1 AND p0.[pn] > 0 THEN p0.[pn] END AS [pv] FROM (SELECT base.*, " +
            "SUM(" + topic.PairValueSql + ") OVER (PARTITION BY " + partition + ") AS [pn], " +
            "ROW_NUMBER() OVER (PARTITION BY " + partition + " ORDER BY (SELECT NULL)) AS [prn] FROM base) p0)";
    }

    private static string PairRankCte(IReadOnlyList<DimColumn> dims)
    {
        // Pairs are ranked by pv, largest first, within each group, or across all rows when there
        // are no groups. Rows without pv get a NULL rank.
        string partition = dims.Count == 0 ? string.Empty : "PARTITION BY " + string.Join(", ", dims.SelectMany(c => c.GroupAliases).Select(Bracket)) + " ";
        return "pr AS (SELECT pb.*, CASE WHEN pb.[pv] IS NOT NULL THEN ROW_NUMBER() OVER (" + partition + "ORDER BY pb.[pv] DESC) END AS [prk] FROM pb)";
    }

    private static string PercentileCte(IReadOnlyList<AnalyticsMetric> percentiles, IReadOnlyList<DimColumn> dims, string source)
    {
        // OVER () spans the whole filtered set for totals; with groups the partition list matches
        // the GROUP BY, so the value is constant within each group.
        string partition = dims.Count == 0 ? "OVER ()" : "OVER (PARTITION BY " + string.Join(", ", dims.SelectMany(c => c.GroupAliases).Select(Bracket)) + ")";
        var sql = new StringBuilder("pct AS (SELECT ").Append(source).Append(".*");
        for (int i = 0; i < percentiles.Count; i++)
        {
            AnalyticsMetric m = percentiles[i];
            if (!Identifier.IsMatch(m.PercentileColumn ?? string.Empty))
                throw new InvalidOperationException("Cột phân vị catalog không hợp lệ: " + m.PercentileColumn);
            // The fraction is written with invariant formatting: 0.5 becomes "0.5" and 0.95
            // becomes "0.95". The ordering column is bracketed and read from the source CTE.
            sql.Append(", PERCENTILE_CONT(").Append(m.Percentile!.Value.ToString("0.0###", CultureInfo.InvariantCulture)).Append(") WITHIN GROUP (ORDER BY ").Append(Bracket(m.PercentileColumn!)).Append(") ")
               .Append(partition).Append(" AS [q").Append(i).Append(']');
        }
        return sql.Append(" FROM ").Append(source).Append(')').ToString();
    }

    private static string AggregateSql(AnalyticsMetric m, IReadOnlyList<AnalyticsMetric> percentiles)
    {
        // A null Sql was already excluded for non-percentile metrics in Build.
        if (m.Percentile is null) return m.Sql!;
        return $"MAX([q{IndexOf(percentiles, m)}])";
    }

    private static int IndexOf(IReadOnlyList<AnalyticsMetric> list, AnalyticsMetric m)
    {
        // Matches by reference so that each metric finds the same position PercentileCte used for
        // its q{i} column.
        for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], m)) return i;
        throw new InvalidOperationException("Phân vị không có trong danh sách.");
    }

    /// <summary>Hai tầng: gom dòng về cặp (khoá + ngày), rồi gán mỗi cặp vào một nhóm theo số dòng; nhóm không có trần nhận phần còn lại.</summary>
    private static string BuildHistogramCtes(SqlContext ctx, AnalyticsDateField dateField, AnalyticsHistogram histogram, IReadOnlyList<DimColumn> dims)
    {
        // The date column is referenced unqualified because base exposes the fact columns through
        // f.*.
        string groupCols = string.Join(", ", dims.SelectMany(c => c.GroupAliases).Select(Bracket));
        string groupPrefix = dims.Count == 0 ? string.Empty : groupCols + ", ";
        string dateCol = Bracket(dateField.Column);
        // pairs has one row per (groups, key, date); n is the number of base rows in that pair.
        var binned = new StringBuilder("pairs AS (SELECT ").Append(groupPrefix).Append(histogram.KeySql).Append(" AS [k], ").Append(dateCol).Append(" AS [kd], COUNT(*) AS [n] FROM base GROUP BY ")
            .Append(groupPrefix).Append(histogram.KeySql).Append(", ").Append(dateCol).Append("), ");
        binned.Append("binned AS (SELECT ").Append(groupPrefix).Append("CASE");
        // Bins are tested in order on n. With uppers 1, 5 and open, n=1 gives bin 0, n=3 gives bin
        // 1 and n=9 gives bin 2.
        for (int i = 0; i < histogram.Bins.Count; i++)
        {
            int? upper = histogram.Bins[i].UpperInclusive;
            // The first bin without an upper becomes the ELSE branch and ends the CASE; any bins
            // listed after it are not emitted. Without such a bin, n above the last upper gets a
            // NULL bin.
            if (upper is null)
            {
                binned.Append(" ELSE ").Append(i);
                break;
            }
            binned.Append(" WHEN [n] <= ").Append(upper.Value.ToString(CultureInfo.InvariantCulture)).Append(" THEN ").Append(i);
        }
        binned.Append(" END AS [hb], [n] FROM pairs)");
        return binned.ToString();
    }

    /// <summary>
    /// Builds one issue; callers choose the code and the field path that locates the bad input.
    /// </summary>
    private static AnalyticsQueryIssue Issue(string code, string field, string message) => new() { Code = code, Field = field, Message = message };

    /// <summary>
    /// Full, and any value not listed, fall to the default word.
    /// </summary>
    private static string StatusWord(AnalyticsFieldStatus status) => status switch
    {
        AnalyticsFieldStatus.Estimated => "ước lượng",
        AnalyticsFieldStatus.Partial => "một phần",
        _ => "đủ",
    };

    /// <summary>
    /// Blank input gets a "required" issue; any other bad input gets a format issue that quotes the
    /// raw text.
    /// </summary>
    private static DateOnly? ParseDate(string? raw, string field, List<AnalyticsQueryIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            issues.Add(Issue("INVALID_PARAM", field, $"{field} bắt buộc, dạng YYYY-MM-DD (giờ Việt Nam)."));
            return null;
        }
        string value = raw.Trim();
        if (!DateValue.IsMatch(value) || !DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
        {
            issues.Add(Issue("INVALID_PARAM", field, $"{field} \"{raw}\" không phải ngày dạng YYYY-MM-DD."));
            return null;
        }
        return date;
    }

    /// <summary>
    /// Matches codes ordinally. Person-code dimensions are refused unless the request enables them,
    /// for both grouping and filtering.
    /// </summary>
    private static AnalyticsDimension? ResolveDimension(AnalyticsTopic topic, string code, string field, bool exposePersonCodes, List<AnalyticsQueryIssue> issues)
    {
        AnalyticsDimension? dim = topic.Dimensions.FirstOrDefault(d => string.Equals(d.Code, code, StringComparison.Ordinal));
        if (dim is null)
        {
            issues.Add(Issue("UNKNOWN_DIMENSION", field, UnknownMessage(topic, code, "chiều")));
            return null;
        }
        if (dim.IsPersonCode && !exposePersonCodes)
        {
            issues.Add(Issue("FORBIDDEN", field, $"Chiều {code} đang tắt (AppConfig Analytics.ExposePersonCodes = false) — chiều lộ số của từng người, không nhóm/lọc được."));
            return null;
        }
        return dim;
    }

    /// <summary>
    /// Picks the most specific hint in order: empty code, a field known to be unavailable, a code
    /// of the other kind, then the full list of valid codes.
    /// </summary>
    private static string UnknownMessage(AnalyticsTopic topic, string code, string kind)
    {
        if (string.IsNullOrEmpty(code)) return "Mã " + kind + " rỗng.";
        AnalyticsUnavailableField? unavailable = topic.Unavailable.FirstOrDefault(u => u.Code == code);
        if (unavailable is not null)
            return $"\"{code}\" không có dữ liệu: {unavailable.Reason}{(unavailable.Debt is null ? string.Empty : " (" + unavailable.Debt + ")")}";
        if (kind == "chiều" && topic.Metrics.Any(m => m.Code == code))
            return $"\"{code}\" là chỉ tiêu, không phải chiều — đưa vào metrics.";
        if (kind == "chỉ tiêu" && topic.Dimensions.Any(d => d.Code == code))
            return $"\"{code}\" là chiều, không phải chỉ tiêu — đưa vào group_by.";
        string names = kind == "chiều" ? string.Join(", ", topic.Dimensions.Select(d => d.Code)) : string.Join(", ", topic.Metrics.Select(m => m.Code));
        return $"Mã {kind} \"{code}\" không có trong {topic.Tool} — nhận: {names}. Gọi describe_catalog để xem định nghĩa.";
    }

    /// <summary>Mốc kg người gọi tự chỉ: tăng dần, trong khoảng (0, <see cref="MaxWeightBinKg"/>], tối đa ba số thập phân. Trả list mốc; lỗi ghi vào <paramref name="issues"/>.</summary>
    private static IReadOnlyList<decimal> ValidateWeightBins(IReadOnlyList<decimal> bins, List<AnalyticsQueryIssue> issues)
    {
        // Too many thresholds yields a single issue and skips the per-threshold checks.
        if (bins.Count > MaxWeightBins) { issues.Add(Issue("INVALID_PARAM", "weight_bins", $"Tối đa {MaxWeightBins} mốc.")); return bins; }
        // Each threshold gets at most one issue. For [10, 5.5, 5.5001], index 1 fails the
        // increasing check and index 2 fails the three-decimal check.
        for (int i = 0; i < bins.Count; i++)
        {
            decimal b = bins[i];
            if (b <= 0 || b > MaxWeightBinKg) issues.Add(Issue("INVALID_PARAM", $"weight_bins[{i}]", $"Mốc kg phải > 0 và ≤ {MaxWeightBinKg:0}."));
            else if (decimal.Round(b, 3) != b) issues.Add(Issue("INVALID_PARAM", $"weight_bins[{i}]", "Mốc kg tối đa 3 chữ số thập phân."));
            else if (i > 0 && b <= bins[i - 1]) issues.Add(Issue("INVALID_PARAM", $"weight_bins[{i}]", "weight_bins phải tăng dần nghiêm ngặt."));
        }
        return bins;
    }

    /// <summary>Nhãn cho thang N mốc kg bất kỳ: <c>a-b</c> theo chiều tăng, chặn dưới của mức đầu là 0, và nhãn mức cuối là <c>&lt;last&gt;+</c>.</summary>
    public static IReadOnlyList<string> BinLabels(IReadOnlyList<decimal> bins)
    {
        // N thresholds produce N+1 labels. For [10, 50.5] they are "0-10", "10-50.5" and "50.5+";
        // "0.###" drops trailing zeros, so 10.000 prints as "10".
        static string F(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        var labels = new List<string>(bins.Count + 1);
        decimal lower = 0;
        foreach (decimal upper in bins)
        {
            labels.Add(F(lower) + "-" + F(upper));
            lower = upper;
        }
        labels.Add(F(lower) + "+");
        return labels;
    }

    /// <summary>Chuẩn hoá một giá trị lọc (đơn lẻ hay nằm trong mảng) về danh sách giá trị đơn. <c>null</c> khi giá trị bị bỏ qua luôn (object lồng, mảng lồng); phần tử <c>null</c> giữ nguyên trong danh sách.</summary>
    private static List<object?>? FlattenFilterValues(object? raw)
    {
        // A null value means "match NULL": it becomes a single null element, which yields no
        // parameter but does yield an IS NULL clause.
        if (raw is null) return new List<object?> { null };
        if (raw is JArray jsonArray)
        {
            var items = jsonArray.Select(NormalizeJson).ToList();
            // A JSON null inside an array becomes a null element. Any nested array or object
            // rejects the whole filter.
            return items.All(i => i is not InvalidScalar) ? items! : null;
        }
        if (raw is JObject) return null;
        if (raw is JValue scalar) return new List<object?> { scalar.Value };
        // A string is checked before IEnumerable because strings enumerate their characters.
        if (raw is string) return new List<object?> { raw };
        if (raw is System.Collections.IEnumerable enumerable)
        {
            var list = new List<object?>();
            foreach (object? item in enumerable)
            {
                object? normalized = item is JToken token ? NormalizeJson(token) : item;
                // Nested non-string collections and non-scalar JSON tokens reject the whole
                // filter.
                if (normalized is InvalidScalar || normalized is System.Collections.IEnumerable and not string) return null;
                list.Add(normalized);
            }
            return list;
        }
        // Any other scalar, such as a number or bool, becomes a one-element list.
        return new List<object?> { raw };
    }

    /// <summary>
    /// Returns the sentinel rather than null so a nested token can be told apart from a JSON null.
    /// </summary>
    private static object? NormalizeJson(JToken token) => token is JValue v ? v.Value : InvalidScalar.Instance;

    /// <summary>Chuẩn hoá một giá trị lọc về kiểu SQL. Giá trị mang nhãn đã hiển thị (<c>N_ngay</c>…) lọc chính xác như chính nhãn đó hiện ra.</summary>
    private static AnalyticsSqlParameter? ConvertFilterValue(AnalyticsDimension dim, object value, string name, IReadOnlyList<string> binLabels, string field, List<AnalyticsQueryIssue> issues)
    {
        // Values are turned into invariant-culture text and trimmed, then checked by the dimension
        // type. Each failure adds an issue and returns null.
        string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        switch (dim.Type)
        {
            case "int":
                // A bool is refused even though it converts to text. A long is parsed first so
                // "3000000000" is reported as out of range instead of failing to parse.
                if (value is bool || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer) || integer is < int.MinValue or > int.MaxValue)
                    return Bad(dim.Code + " nhận số nguyên, không nhận \"" + text + "\".");
                return new AnalyticsSqlParameter { Name = name, Value = (int)integer, DbType = DbType.Int32 };
            case "bool":
                // Accepts a real bool, "1" or "0", or "true"/"false" in any letter case.
                bool? flag = value switch
                {
                    bool b => b,
                    _ when text == "1" => true,
                    _ when text == "0" => false,
                    _ when bool.TryParse(text, out bool parsed) => parsed,
                    _ => null,
                };
                if (flag is null) return Bad(dim.Code + " nhận true/false, không nhận \"" + text + "\".");
                return new AnalyticsSqlParameter { Name = name, Value = flag.Value, DbType = DbType.Boolean };
            case "enum":
                return dim.Values is null || !dim.Values.Contains(text, StringComparer.Ordinal)
                    ? Bad($"{dim.Code} nhận: {string.Join(", ", dim.Values ?? Array.Empty<string>())} — không nhận \"{text}\".")
                    : StringParam(name, text);
            case "bin":
                // Weight-bin labels come from this request's scale, so a filter must use the
                // labels the same request would show. Other bin dimensions use the catalog's
                // labels.
                IReadOnlyList<string> labels = IsWeightBin(dim) ? binLabels : dim.Values ?? Array.Empty<string>();
                return !labels.Contains(text, StringComparer.Ordinal)
                    ? Bad($"{dim.Code} nhận nhãn {(IsWeightBin(dim) ? "mức cân" : "nhóm")}: {string.Join(", ", labels)} — không nhận \"{text}\".")
                    : StringParam(name, text);
            case "hashed_code":
                string? prefix = dim.Example is { Length: > 3 } e ? e[..3] : null; // tiền tố ba ký tự lấy từ mã ví dụ của chiều
                // The code must match AnalyticsCodeHasher.CodePattern and, when the example is
                // longer than three characters, start with that example's first three characters.
                return !AnalyticsCodeHasher.CodePattern.IsMatch(text) || (prefix is not null && !text.StartsWith(prefix, StringComparison.Ordinal))
                    ? Bad($"{dim.Code} nhận mã băm dạng {dim.Example} — không nhận \"{text}\".")
                    : StringParam(name, text);
            case "string":
                if (!CodeValue.IsMatch(text)) return Bad(dim.Code + " nhận mã đơn vị hành chính (chữ/số, ≤ 16 ký tự) — không nhận \"" + text + "\".");
                // Lookup tinh normalizes with width 1 and xa_phuong with width 3; any other lookup
                // passes the text unchanged.
                int lookupWidth = dim.Lookup switch { "tinh" => 1, "xa_phuong" => 3, _ => 0 };
                return StringParam(name, lookupWidth > 0 ? AnalyticsAdminCodes.Normalize(text, lookupWidth) : text);
            case "text":
                // Requires 1–110 characters with no control characters; the parameter is declared
                // at that same size.
                if (text.Length == 0 || text.Length > MaxTextFilterLength || text.Any(char.IsControl))
                    return Bad($"{dim.Code} nhận chữ 1–{MaxTextFilterLength} ký tự đúng như trong kết quả nhóm (ví dụ \"{dim.Example}\") — không nhận \"{text}\".");
                return new AnalyticsSqlParameter { Name = name, Value = text, DbType = DbType.String, Size = MaxTextFilterLength };
            case "date":
                // A valid date is passed as text, not as a Date parameter, and compared with the
                // dimension's expression.
                if (!DateValue.IsMatch(text) || !DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    return Bad(dim.Code + " nhận ngày YYYY-MM-DD — không nhận \"" + text + "\".");
                return StringParam(name, text);
            case "week":
                // text[..4] is the year and text[6..] the week. 2025-W53 matches the regex but is
                // rejected because 2025 has 52 ISO weeks.
                if (!WeekValue.IsMatch(text)
                    || int.Parse(text[6..], CultureInfo.InvariantCulture) > ISOWeek.GetWeeksInYear(int.Parse(text[..4], CultureInfo.InvariantCulture)))
                    return Bad(dim.Code + " nhận tuần ISO dạng 2026-W33 (năm đó phải có tuần này) — không nhận \"" + text + "\".");
                return StringParam(name, text);
            case "month":
                if (!MonthValue.IsMatch(text)) return Bad(dim.Code + " nhận tháng dạng 2026-08 — không nhận \"" + text + "\".");
                return StringParam(name, text);
            default:
                throw new InvalidOperationException("Kiểu chiều " + dim.Type + " chưa có luật lọc.");
        }

        // Records the issue against this value's field path and returns null, which marks the
        // whole filter as rejected.
        AnalyticsSqlParameter? Bad(string message)
        {
            issues.Add(Issue("INVALID_PARAM", field, message));
            return null;
        }
    }

    /// <summary>
    /// All string-typed filter values except "text" share this fixed parameter size.
    /// </summary>
    private static AnalyticsSqlParameter StringParam(string name, string value) => new() { Name = name, Value = value, DbType = DbType.String, Size = 64 };

    /// <summary>
    /// Accepts a comma-separated list of "code [asc|desc]" and maps each code to a SQL alias.
    /// Unknown or malformed entries become issues, and group and bin tie-breakers are appended so
    /// paged results come back in a stable order.
    /// </summary>
    private static List<OrderItem> ParseOrderBy(string? raw, IReadOnlyList<AnalyticsDimension> dims, IReadOnlyList<AnalyticsMetric> metrics, AnalyticsHistogram? histogram, List<AnalyticsQueryIssue> issues)
    {
        var items = new List<OrderItem>();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            string[] parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // Each entry is already trimmed and non-empty, so tokens[0] exists; more than two
                // tokens, or a second token other than asc/desc, is rejected.
                string[] tokens = parts[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string code = tokens[0];
                bool descending = false;
                if (tokens.Length > 2 || (tokens.Length == 2 && !tokens[1].Equals("asc", StringComparison.OrdinalIgnoreCase) && !tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase)))
                {
                    issues.Add(Issue("INVALID_PARAM", "order_by", "\"" + parts[i] + "\" không đúng dạng \"mã asc|desc\"."));
                    continue;
                }
                if (tokens.Length == 2) descending = tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                string? sortAlias = null;
                // Group dimensions are checked first, so a code that names both a dimension and a
                // metric sorts by the dimension. A weight bin sorts by its o{i} index.
                for (int d = 0; d < dims.Count && sortAlias is null; d++) if (dims[d].Code == code) sortAlias = OutputAlias(dims, d);
                if (histogram is null)
                {
                    // Metric aliases apply only outside histogram mode; in histogram mode only the
                    // bin and the two count codes can be used.
                    for (int m = 0; m < metrics.Count && sortAlias is null; m++) if (metrics[m].Code == code) sortAlias = $"m{m}";
                }
                else if (code == histogram.BinCode) sortAlias = "hb";
                else if (code == histogram.PairCountCode) sortAlias = "hp";
                else if (code == histogram.ItemCountCode) sortAlias = "hi";
                if (sortAlias is null)
                {
                    issues.Add(Issue("INVALID_PARAM", "order_by", "order_by chỉ nhận mã có trong group_by hoặc metrics của lời gọi — \"" + code + "\" không có."));
                    continue;
                }
                // Repeating a code keeps its first direction.
                if (!items.Any(o => o.SortAlias == sortAlias)) items.Add(new OrderItem(code, sortAlias, descending));
            }
        }
        static string OutputAlias(IReadOnlyList<AnalyticsDimension> dims, int i) => IsWeightBin(dims[i]) ? $"o{i}" : $"d{i}";
        // Every group not already sorted on is appended in ascending order, then hb in histogram
        // mode. For group_by [a, b] and order_by "x desc" the result is x DESC, a ASC, b ASC.
        for (int i = 0; i < dims.Count; i++)
            if (items.All(o => o.SortAlias != OutputAlias(dims, i))) items.Add(new OrderItem(dims[i].Code, OutputAlias(dims, i), false));
        if (histogram is not null && items.All(o => o.SortAlias != "hb")) items.Add(new OrderItem(histogram.BinCode, "hb", false));
        return items;
    }

    /// <summary>
    /// GroupAliases includes the sort alias so that it appears in GROUP BY and in every window
    /// partition next to its label.
    /// </summary>
    private sealed record DimColumn(AnalyticsDimension Dim, string Alias, string? SortAlias)
    {
        public IEnumerable<string> GroupAliases => SortAlias is null ? new[] { Alias } : new[] { Alias, SortAlias };
    }

    /// <summary>
    /// Shared by the SQL builders: the topic, the f-qualified date column and the number of weight
    /// thresholds.
    /// </summary>
    private sealed record SqlContext(AnalyticsTopic Topic, string DateColumn, int BinCount);

    /// <summary>
    /// Code is what the plan reports back; SortAlias is what the SQL ORDER BY uses.
    /// </summary>
    private sealed record OrderItem(string? Code, string SortAlias, bool Descending);

    /// <summary>
    /// Sentinel marking a JSON token that is not a scalar, as distinct from a scalar whose value is
    /// null.
    /// </summary>
    private sealed class InvalidScalar
    {
        public static readonly InvalidScalar Instance = new();
    }
}
