/*
 * Data shapes for one analytics query. The request carries caller input as raw strings and lists.
 * The plan carries resolved dates, dimensions, metrics and weight bins, along with the SQL text,
 * its typed parameters and the columns expected back. The build result holds either a plan or a
 * list of issues.
 */
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Dates arrive here as strings, while the plan holds DateOnly bounds. Every field except TopicCode
/// may be left out.
/// </summary>
public sealed class AnalyticsQueryRequest
{
    public required string TopicCode { get; init; }
    public string? FromDate { get; init; }
    public string? ToDate { get; init; }
    public string? DateField { get; init; }
    public IReadOnlyList<string>? GroupBy { get; init; }
    public IReadOnlyDictionary<string, object?>? Filters { get; init; }
    public IReadOnlyList<string>? Metrics { get; init; }
    public IReadOnlyList<decimal>? WeightBins { get; init; }
    public string? HistogramOf { get; init; }
    /// <summary>
    /// Without explicit values, a request asks for page 1 with 1000 rows per page.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 1000;
    public string? OrderBy { get; init; }
    public bool ExposePersonCodes { get; init; }
}

public sealed class AnalyticsQueryIssue
{
    public required string Code { get; init; }
    public required string Field { get; init; }
    public required string Message { get; init; }
}

/// <summary>
/// DbType, together with the optional Precision, Scale and Size, lets a parameter be typed exactly,
/// such as a decimal with a set precision and scale.
/// </summary>
public sealed class AnalyticsSqlParameter
{
    public required string Name { get; init; }
    public object? Value { get; init; }
    public required DbType DbType { get; init; }
    public byte? Precision { get; init; }
    public byte? Scale { get; init; }
    public int? Size { get; init; }
}

public sealed class AnalyticsOutputColumn
{
    public required string Alias { get; init; }
    public required string Code { get; init; }
    public required AnalyticsOutputKind Kind { get; init; }
    public bool IsPercentile { get; init; }
}

public sealed class AnalyticsQueryPlan
{
    public required AnalyticsTopic Topic { get; init; }
    public required AnalyticsDateField DateField { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    public required IReadOnlyList<AnalyticsDimension> GroupBy { get; init; }
    public required IReadOnlyList<AnalyticsMetric> Metrics { get; init; }
    public AnalyticsHistogram? Histogram { get; init; }
    /// <summary>
    /// Bin limits in kilograms and their display labels are held as two separate lists, and the two
    /// flags below mark custom bins and bin use apart from the lists themselves.
    /// </summary>
    public required IReadOnlyList<decimal> WeightBinsKg { get; init; }
    public required IReadOnlyList<string> WeightBinLabels { get; init; }
    public bool CustomWeightBins { get; init; }
    public bool UsesWeightBins { get; init; }
    public required IReadOnlyList<string> FilterCodes { get; init; }
    public required int Page { get; init; }
    public required int PageSize { get; init; }
    public required bool HasGroups { get; init; }
    public required string Sql { get; init; }
    public required IReadOnlyList<AnalyticsSqlParameter> Parameters { get; init; }
    public required IReadOnlyList<AnalyticsOutputColumn> RowColumns { get; init; }
    public required IReadOnlyList<AnalyticsOutputColumn> TotalColumns { get; init; }
    public required IReadOnlyList<KeyValuePair<string, string>> DiagnosticColumns { get; init; }
    /// <summary>
    /// Each entry pairs a column with a boolean flag. A list is used rather than a dictionary, so
    /// the entry order is kept.
    /// </summary>
    public required IReadOnlyList<KeyValuePair<string, bool>> OrderBy { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}

public sealed class AnalyticsQueryBuildResult
{
    /// <summary>
    /// Success is not stored but derived: a result counts as successful exactly when Plan is set,
    /// whatever Issues holds, so a plan can still come with issues.
    /// </summary>
    public bool Success => Plan is not null;
    public AnalyticsQueryPlan? Plan { get; init; }
    public IReadOnlyList<AnalyticsQueryIssue> Issues { get; init; } = [];
}
