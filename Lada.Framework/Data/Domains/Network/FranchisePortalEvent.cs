using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Một sự kiện khách làm trên cổng (mở/đóng mục, xem tệp ...).</summary>
public class FranchisePortalEvent : BaseEntityWithKey<long>
{
    public int AccessCodeId { get; set; }
    public int VisitId { get; set; }
    public int? SectionId { get; set; }
    public FranchisePortalEventType EventType { get; set; }
    public string? Detail { get; set; }

    /// <summary>Seconds spent, on close events.</summary>
    public int? DurationSec { get; set; }
    public DateTimeOffset At { get; set; }
}
