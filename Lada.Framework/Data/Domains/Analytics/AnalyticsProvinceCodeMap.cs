
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Bảng đổi mã tỉnh cũ sang mã tỉnh mới (sau sáp nhập).</summary>
public class AnalyticsProvinceCodeMap
{
    public string OldCode { get; set; }
    public string NewCode { get; set; }
}
