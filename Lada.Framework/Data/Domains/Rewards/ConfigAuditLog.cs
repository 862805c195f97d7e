using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Rewards;

/// <summary>
/// Nhật ký thay đổi cấu hình: the old and new value (JSON or text) of one change, who made it and why.
/// </summary>
public class ConfigAuditLog : BaseEntityWithKey<int>
{
    public string ConfigType { get; set; } = "";
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public int ChangedBy { get; set; }
    public DateTimeOffset ChangedAt { get; set; }
    public string? Reason { get; set; }
}
