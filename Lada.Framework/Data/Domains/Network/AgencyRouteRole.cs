using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Vai trò của bưu cục trên một tuyến.</summary>
public enum AgencyRouteRole
{
    [Description("Điểm gửi")]
    Origin = 1,
    [Description("Điểm nhận")]
    Destination = 2,
    [Description("Gửi và nhận")]
    Both = 3
}
