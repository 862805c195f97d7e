using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum ChatConversationStatus
{
    [Description("Mới")]
    New = 1,
    /// <summary>Đang chờ người nhận.</summary>
    [Description("Chờ tiếp nhận")]
    Unassigned = 2,
    /// <summary>Nhân viên đã trả lời.</summary>
    [Description("Đã trả lời")]
    Responded = 3,
    /// <summary>Chờ khách trả lời.</summary>
    [Description("Chờ khách")]
    PendingUser = 4,
    /// <summary>Đã xử lý xong, hội thoại đóng.</summary>
    [Description("Đã xử lý")]
    Closed = 5,

    [Description("Đã xử lý")]

    Resolved = Closed,
}
