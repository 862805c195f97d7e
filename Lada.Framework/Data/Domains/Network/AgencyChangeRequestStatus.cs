using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái đề xuất thay đổi hồ sơ.</summary>
public enum AgencyChangeRequestStatus
{
    [Description("Chờ duyệt")]
    Pending = 0,
    [Description("Đã duyệt")]
    Approved = 1,
    [Description("Từ chối")]
    Rejected = 2,
    [Description("Bị thay thế")]
    Superseded = 3
}
