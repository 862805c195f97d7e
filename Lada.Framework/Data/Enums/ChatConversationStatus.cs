namespace Lada.Framework.Data.Enums;

public enum ChatConversationStatus
{
    New = 1,
    /// <summary>Đang chờ người nhận.</summary>
    Unassigned = 2,
    /// <summary>Nhân viên đã trả lời.</summary>
    Responded = 3,
    /// <summary>Chờ khách trả lời.</summary>
    PendingUser = 4,
    /// <summary>Đã xử lý xong, hội thoại đóng.</summary>
    Closed = 5,

    Resolved = Closed,
}
