
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Chiều cấu hình phí cho phân tích.</summary>
public class AnalyticsDimFeeConfig
{
    public int FeeConfigId { get; set; }
    public string Code { get; set; }
    public decimal Value { get; set; }
    public DateTimeOffset? EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveTo { get; set; }
}
