/*
 * Reasons a chat was released from an agent, numbered 1 to 15.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum ChatReleaseReason
{
    AdminAlignment = 1,
    AgentReply = 2,
    Auto = 3,
    ChamTienNapTimeout = 4,
    /// <summary>
    /// Only CustomerRequest and PoorCareQuality carry a Description, so display text read from that
    /// attribute exists only for these two.
    /// </summary>
    [Description("Khách yêu cầu đổi người")]
    CustomerRequest = 5,
    Delegated = 6,
    DiChuyen_DaXuLy = 7,
    NoTimeout = 8,
    Overdue = 9,
    RemovedFromChannel = 10,
    ThuHoiThuCong = 11,
    Transfer = 12,
    Unassign = 13,
    Auto_ChuaDangNhap = 14,
    [Description("Chất lượng chăm sóc kém")]
    PoorCareQuality = 15,
}
