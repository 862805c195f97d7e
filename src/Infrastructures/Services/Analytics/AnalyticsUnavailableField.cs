namespace Soldevel.BackEnd.Infrastructures.Services.Analytics {
	// Trường có trong nguồn nhưng chưa được expose.
	public sealed class AnalyticsUnavailableField {
		public required string Code { get; init; }
		public required string Kind { get; init; }
		public required string Reason { get; init; }
		/// <summary>
		/// Optional note on what remains to be done before the field can be offered.
		/// </summary>
		public string? Debt { get; init; }
	}
}
