/*
 * Describes one analytics topic as an init-only record. Its collection properties start as empty
 * arrays or an empty dictionary, so a topic built without them still returns non-null, empty
 * collections. Optional strings such as FactTable, RowFilterSql or DefaultDateField stay null when
 * they are left out.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics {
	public sealed class AnalyticsTopic {
		public required string Code { get; init; }            // định danh ổn định
		public required string Label { get; init; }           // tiếng Việt
		public required string Tool { get; init; }            // tool.name MCP
		public required string Stage { get; init; }
		public bool Available { get; init; }
		public required string Source { get; init; }
		public string? Note { get; init; }
		public IReadOnlyList<AnalyticsDateField> DateFields { get; init; } = Array.Empty<AnalyticsDateField>();
		public IReadOnlyList<AnalyticsDimension> Dimensions { get; init; } = Array.Empty<AnalyticsDimension>();
		public IReadOnlyList<AnalyticsMetric> Metrics { get; init; } = Array.Empty<AnalyticsMetric>();
		/// <summary>
		/// DefaultDateField is a free string, and this type does not check that it matches any Code
		/// in DateFields.
		/// </summary>
		public string? DefaultDateField { get; init; }
		public string? FactTable { get; init; }
		public string? RowFilterSql { get; init; }
		public string? PairValueSql { get; init; }
		public bool DirectRead { get; init; }
		public IReadOnlyList<string> DefaultMetrics { get; init; } = Array.Empty<string>();
		public IReadOnlyList<AnalyticsHistogram> Histograms { get; init; } = Array.Empty<AnalyticsHistogram>();
		/// <summary>
		/// Each instance gets its own empty Dictionary, which is exposed only through the read-only
		/// interface.
		/// </summary>
		public IReadOnlyDictionary<string, string> Diagnostics { get; init; } = new Dictionary<string, string>();
		public IReadOnlyList<AnalyticsUnavailableField> Unavailable { get; init; } = Array.Empty<AnalyticsUnavailableField>();
		public IReadOnlyList<AnalyticsJoin> DiagnosticJoins { get; init; } = Array.Empty<AnalyticsJoin>();
		public IReadOnlyList<string> PairKeyColumns { get; init; } = Array.Empty<string>();
	}
}
