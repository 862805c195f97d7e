using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.AI;

/// <summary>Hồ sơ thương hiệu dùng cho AI: chỉ dẫn cho mô hình và vector store chứa tài liệu thương hiệu.</summary>
public class BrandRegistry : BaseEntityWithKey<int>
{
    public string BrandId { get; set; }
    public string BrandName { get; set; }
    public string? BrandVersion { get; set; }
    public string? DeveloperInstructions { get; set; }
    public string? VectorStoreId { get; set; }
    public string? VectorStoreName { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
}
