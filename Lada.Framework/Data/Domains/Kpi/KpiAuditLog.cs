/*
 * Records one change to KPI data: the action, the entity type and id as strings, the values before
 * and after as JSON text, and who made the change and when.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Nhật ký thay đổi dữ liệu KPI.
/// </summary>
public class KpiAuditLog : BaseEntityWithKey<int>
{
    public string? Action { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? OldValueJson { get; set; }
    public string? NewValueJson { get; set; }
    public int ChangedById { get; set; }
    public string? ChangedByUserName { get; set; }
    public DateTimeOffset ChangedTime { get; set; }
    public string? Note { get; set; }
}
