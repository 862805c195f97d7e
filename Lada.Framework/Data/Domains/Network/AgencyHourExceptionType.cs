using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Loại ngày ngoại lệ giờ mở cửa.</summary>
public enum AgencyHourExceptionType
{
    [Description("Nghỉ lễ")]
    Holiday = 0,
    [Description("Giờ đặc biệt")]
    Special = 1,
    [Description("Tạm ngưng")]
    Ban = 2
}
