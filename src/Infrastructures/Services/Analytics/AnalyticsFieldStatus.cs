namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// How reliable an analytics field's value is: available, estimated or partial.
/// </summary>
public enum AnalyticsFieldStatus
{
    Available = 0,
    Estimated = 1,
    Partial = 2,
    /// <summary>Another name of <see cref="Available"/>: the value is complete.</summary>
    Full = Available
}
