
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Chiều tuyến giá (khoảng cách) cho phân tích.</summary>
public class AnalyticsDimRoute
{
    public int RouteId { get; set; }
    public string Name { get; set; }
    public decimal DistanceMinKm { get; set; }
    public decimal DistanceMaxKm { get; set; }
    public int DisplayOrder { get; set; }
}
