
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Chiều xe (mã xe đã băm) cho phân tích.</summary>
public class AnalyticsDimVehicle
{
    public string VehicleCode { get; set; }
    public int? AgencyId { get; set; }
    public decimal? MaxPayloadKg { get; set; }
    public byte PayloadBasis { get; set; }
    public string? Model { get; set; }
    public bool IsActive { get; set; }
}
