/*
 * Lists the visitor actions tracked on an agency page; values start at 1, so the default 0 names
 * no event.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Sự kiện khách làm trên trang bưu cục.</summary>
public enum AgencyWebEventType
{
    [Description("Xem trang")]
    PageView = 1,
    [Description("Bấm gọi")]
    CallClick = 2,
    [Description("Bấm Zalo")]
    ZaloClick = 3,
    [Description("Bấm chỉ đường")]
    DirectionsClick = 4,
    [Description("Bấm tuyến")]
    RouteWidgetClick = 5,
    [Description("Hiện trong kết quả gần đây")]
    NearbyResult = 6
}
