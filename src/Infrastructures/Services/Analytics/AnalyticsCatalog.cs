/*
 * Data-only descriptors for an analytics catalog: date fields, dimensions, metrics, histogram bins
 * and histograms. Every property is init-only, so an instance is fixed once its object initializer
 * runs. Members marked required must be set there or the code does not compile, and the rest fall
 * back to null, false or their type's default.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics {
	// Trường ngày của một fact table.
	public sealed class AnalyticsDateField {
		public required string Code { get; init; }
		public required string Label { get; init; }
		public required string Column { get; init; }
	}

	// Một chiều phân tích.
	public sealed class AnalyticsDimension {
		public required string Code { get; init; }
		public required string Label { get; init; }
		public required string Type { get; init; }
		public required string Column { get; init; }
		public string? Sql { get; init; }
		/// <summary>
		/// Join is not required, so a dimension built without it keeps the default value of
		/// AnalyticsJoin.
		/// </summary>
		public AnalyticsJoin Join { get; init; }
		public bool IsPersonCode { get; init; }
		public string? Lookup { get; init; }
		/// <summary>
		/// Values is nullable and has no initializer, so callers must handle null as well as an
		/// empty list.
		/// </summary>
		public IReadOnlyList<string>? Values { get; init; }
		public string? Example { get; init; }
		public string? Note { get; init; }
		public AnalyticsFieldStatus Status { get; init; }
	}

	// Chỉ số.
	public sealed class AnalyticsMetric {
		public required string Code { get; init; }
		public required string Label { get; init; }
		public required string Unit { get; init; }
		public required string Definition { get; init; }
		public required string Formula { get; init; }
		public string? Note { get; init; }
		public AnalyticsFieldStatus Status { get; init; }
		public string? Sql { get; init; }
		public decimal? Percentile { get; init; }   // null = không dùng percentile
		/// <summary>
		/// Nothing in this type links PercentileColumn to Percentile, so either one can be set
		/// while the other stays null.
		/// </summary>
		public string? PercentileColumn { get; init; }
		public bool PerPair { get; init; }
		public bool RanksPairs { get; init; }
		public string? DirectTable { get; init; }
	}

	// Một đoạn biên của histogram.
	public sealed class AnalyticsHistogramBin {
		public required string Label { get; init; }
		// Cận trên (null = đoạn đuôi không giới hạn).
		public int? UpperInclusive { get; init; }
	}

	/// <summary>
	/// Only Note is optional here, so bins, key SQL and both count codes must all be supplied at
	/// construction.
	/// </summary>
	public sealed class AnalyticsHistogram {
		public required string Code { get; init; }
		public required string Label { get; init; }
		public required string Definition { get; init; }
		public required string BinCode { get; init; }
		public required IReadOnlyList<AnalyticsHistogramBin> Bins { get; init; }
		public required string PairCountCode { get; init; }
		public required string ItemCountCode { get; init; }
		public required string KeySql { get; init; }
		public string? Note { get; init; }
	}
}
