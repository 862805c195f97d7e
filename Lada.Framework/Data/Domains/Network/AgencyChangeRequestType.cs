/*
 * Tells whether an agency request edits its profile or changes a route's status.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Loại đề xuất.</summary>
public enum AgencyChangeRequestType
{
    [Description("Đề xuất sửa hồ sơ")]
    RequestChange = 0,
    [Description("Đổi trạng thái tuyến")]
    ChangeRouteStatus = 1
}
