using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A criterion of the chat quality score: the provider that measures it, its thresholds and weight.</summary>
public class ChatQualityCriterion : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string ProviderCode { get; set; }
    public decimal GoodThreshold { get; set; }
    public decimal BadThreshold { get; set; }
    public ChatQualityDirection Direction { get; set; }
    public decimal Weight { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    /// <summary>Màu hiển thị của tiêu chí.</summary>
    public string? ColorCode { get; set; }
    /// <summary>Tỉ trọng hiển thị của tiêu chí trong điểm tổng, theo phần trăm.</summary>
    public decimal WeightPercent { get; set; }
}
