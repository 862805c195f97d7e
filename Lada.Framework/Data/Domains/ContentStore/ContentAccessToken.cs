using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Token truy cập cá nhân cho máy khách kho nội dung (MCP); chỉ lưu mã băm.</summary>
public class ContentAccessToken : BaseEntityWithKey<int>
{
    public string Name { get; set; }
    public string Prefix { get; set; }
    public string TokenHash { get; set; }
    public string? Scopes { get; set; }
    public int UserId { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public int? RevokedBy { get; set; }
    public string? RevokeReason { get; set; }
}
