using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Ngày bưu cục mở/đóng khác giờ thường (nghỉ lễ, giờ đặc biệt, tạm ngưng).</summary>
public class AgencyHourException : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public int? AgencyProfileId { get; set; }
    public DateTime Date { get; set; }
    public AgencyHourExceptionType ExceptionType { get; set; }
    public bool IsClosed { get; set; }
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }

    /// <summary>End of a Ban exception; null while it lasts.</summary>
    public DateTimeOffset? BanEndTime { get; set; }
    public string? Note { get; set; }
}
