using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Nhật ký thao tác trên hồ sơ bưu cục.</summary>
public class AgencyProfileAuditLog : BaseEntityWithKey<long>
{
    public int AgencyId { get; set; }
    public string? Actor { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? DiffJson { get; set; }
    public DateTimeOffset At { get; set; }
}
