using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Nhật ký thao tác trên kho nội dung: ai, từ đâu, làm gì, trên bản ghi nào.</summary>
public class ContentAuditLog : BaseEntityWithKey<int>
{
    public int ActorUserId { get; set; }
    public string ActorName { get; set; }
    public string? Client { get; set; }
    public string Action { get; set; }
    public string Entity { get; set; }
    public int? EntityId { get; set; }
    public string? DiffJson { get; set; }
    public string? RequestId { get; set; }
    public DateTimeOffset At { get; set; }
}
