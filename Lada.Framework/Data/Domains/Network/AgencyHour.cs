using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Giờ mở cửa của bưu cục theo thứ trong tuần.</summary>
public class AgencyHour : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }

    /// <summary>0 = Sunday ... 6 = Saturday, as <see cref="System.DayOfWeek"/>.</summary>
    public int DayOfWeek { get; set; }
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }

    /// <summary>Last time goods are taken in for same-day dispatch.</summary>
    public TimeSpan? CutoffTime { get; set; }
    public bool IsClosed { get; set; }
}
