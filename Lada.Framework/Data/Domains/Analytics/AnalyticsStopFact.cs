
/*
 * A plain data row for one driver stop: when, which driver and agency, where, how many shipments
 * and packages with their weights, plus the definition and load time it was built under.
 */
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Một điểm dừng lấy/giao của tài xế (định nghĩa DD-1), gộp từ các sự kiện vận đơn.</summary>
public class AnalyticsStopFact
{
    public long Id { get; set; }
    public DateOnly StopDate { get; set; }
    public string StopType { get; set; }
    public string DriverCode { get; set; }
    public int AgencyId { get; set; }
    public byte AgencyBasis { get; set; }
    public string? ProvinceCode { get; set; }
    public string? WardCode { get; set; }
    public int LevelType { get; set; }
    public int ShipmentCount { get; set; }
    public int PackageCount { get; set; }
    public decimal WeightKg { get; set; }
    public decimal MaxChargeWeightKg { get; set; }
    public bool IsAtAgency { get; set; }
    public bool IsBurst { get; set; }
    public short GapMinutes { get; set; }
    /// <summary>
    /// Which stop definition produced this row, so rows built under different definitions can be
    /// told apart.
    /// </summary>
    public string Definition { get; set; }
    public DateTimeOffset LoadedAt { get; set; }
}
