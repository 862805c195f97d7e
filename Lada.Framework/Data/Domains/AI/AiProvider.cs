using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.AI;

/// <summary>Một nhà cung cấp AI (OpenAI, Anthropic, Gemini...): loại, địa chỉ gốc và API key (lưu ở dạng đã bảo vệ).</summary>
public class AiProvider : BaseEntityWithKey<int>
{
    public string Name { get; set; }
    public string ProviderType { get; set; }
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? Description { get; set; }
    public string? DefaultModel { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    public string? SyncedModelsJson { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
}
