using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.AI;

/// <summary>Một tệp thương hiệu (logo, bảng màu, hướng dẫn) đã tải lên nhà cung cấp AI.</summary>
public class BrandAsset : BaseEntityWithKey<int>
{
    public string AssetKey { get; set; }
    public string AssetType { get; set; }
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? MimeType { get; set; }
    public long FileSizeBytes { get; set; }
    public string? OpenAiFileId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTimeOffset? UploadedAt { get; set; }
}
