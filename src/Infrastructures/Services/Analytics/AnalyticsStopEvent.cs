/*
 * Carries one analytics stop event: the order, stop type, driver code and time must be given at
 * creation, and the remaining fields are optional.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public sealed class AnalyticsStopEvent {
    public required int OrderId { get; init; }
    public required string StopType { get; init; }
    public required string DriverCode { get; init; }
    public required DateTimeOffset Time { get; init; }
    /// <summary>
    /// Optional numbers that are not set read as 0, and optional strings read as null.
    /// </summary>
    public int WardId { get; init; }
    public string? Address { get; init; }
    public int AgencyId { get; init; }
    public byte AgencyBasis { get; init; }
    public string? ProvinceCode { get; init; }
    public string? WardCode { get; init; }
    public int LevelType { get; init; }
    public int PackageCount { get; init; }
    public decimal ChargeWeightKg { get; init; }
}
