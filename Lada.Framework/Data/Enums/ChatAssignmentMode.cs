namespace Lada.Framework.Data.Enums;

/// <summary>
/// Cách kênh chia hội thoại. Các tên cùng nghĩa trong code (Auto/Distribution/RoundRobin,
/// Pool/Pooled/Shared, Manual/Assigned) là bí danh của cùng một giá trị.
/// </summary>
public enum ChatAssignmentMode
{
    /// <summary>Giao tay; kênh được bảo vệ.</summary>
    Manual = 1,
    /// <summary>Hệ thống tự phân phối.</summary>
    AUTO_DISTRIBUTED = 2,
    /// <summary>Dùng chung, ai cũng xem và nhận được.</summary>
    Pooled = 3,
    /// <summary>Nhân viên tự chọn hội thoại.</summary>
    SelfSelect = 4,
    /// <summary>Trưởng kênh phụ trách chia.</summary>
    ByChannel = 5,
    /// <summary>Chỉ giao, mọi nhân viên chat cùng nhận thông báo.</summary>
    AssignOnly = 6,

    Assigned = Manual,
    Auto = AUTO_DISTRIBUTED,
    Distribution = AUTO_DISTRIBUTED,
    RoundRobin = AUTO_DISTRIBUTED,
    Pool = Pooled,
    Shared = Pooled,
}
