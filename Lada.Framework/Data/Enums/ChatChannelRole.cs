using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Vai trò của nhân viên trong một kênh chat. ChannelLeader/Staff là tên khác của Leader/Member.
/// </summary>
public enum ChatChannelRole
{
    [Description("Nhân viên")]
    Member = 1,
    /// <summary>Trưởng kênh: chia hội thoại khi kênh để trưởng kênh chia, nhận báo khi thu hồi.</summary>
    [Description("Trưởng kênh")]
    Leader = 2,
    /// <summary>Quản lý: xem toàn kênh.</summary>
    [Description("Quản lý")]
    Supervisor = 3,

    [Description("Nhân viên")]
    Staff = Member,
    [Description("Trưởng kênh")]
    ChannelLeader = Leader,
}
