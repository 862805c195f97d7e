/*
 * Lists the states of an agency's public page, from draft through ready, published and paused to
 * closed and archived.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái xuất bản trang bưu cục.</summary>
public enum AgencyPublishStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Sẵn sàng")]
    Ready = 1,
    [Description("Đang hiển thị")]
    Published = 2,
    [Description("Tạm dừng")]
    Paused = 3,
    [Description("Đã đóng")]
    Closed = 4,
    [Description("Lưu trữ")]
    Archived = 5
}
