
/*
 * Holds one fuel refill as a flat analytics row with no audit fields. The amount is a whole long
 * that includes tax, the distance is optional, and OdoIssue and DroppedDuplicates are stored as
 * raw bytes.
 */
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Một lần đổ nhiên liệu cho phân tích (khoá RefillId).</summary>
public class AnalyticsFuelFact
{
    public int RefillId { get; set; }
    public DateOnly RefillDate { get; set; }
    public string VehicleCode { get; set; }
    public string? DriverCode { get; set; }
    public int? AgencyId { get; set; }
    public decimal Liters { get; set; }
    public long AmountInclTax { get; set; }
    public decimal? DistanceKm { get; set; }
    public byte OdoIssue { get; set; }
    public byte DroppedDuplicates { get; set; }
    public bool IsApproved { get; set; }
    public DateTimeOffset LoadedAt { get; set; }
}
