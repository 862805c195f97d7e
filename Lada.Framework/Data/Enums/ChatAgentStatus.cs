using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Tình trạng nhận khách của nhân viên chat. Các phần code gọi cùng một tình trạng bằng nhiều
/// tên (Available/Active/Online/SanSang...), nên các tên đó là bí danh của cùng một giá trị.
/// </summary>
public enum ChatAgentStatus
{
    [Description("Chưa rõ")]
    Unknown = 0,
    /// <summary>Sẵn sàng nhận khách.</summary>
    [Description("Sẵn sàng")]
    Available = 1,
    /// <summary>Ra ngoài.</summary>
    [Description("Ra ngoài")]
    Away = 2,
    [Description("Bận")]
    Busy = 3,
    /// <summary>Nghỉ (tự khai, tính theo ngày).</summary>
    [Description("Nghỉ")]
    Offline = 4,
    /// <summary>Quản lý tạm ngưng chia khách.</summary>
    [Description("Tạm ngưng nhận khách")]
    StoppedReceiving = 5,
    [Description("Ngoài giờ làm việc")]
    OutOfWorkingHours = 6,
    /// <summary>Đã nghỉ việc.</summary>
    [Description("Đã nghỉ việc")]
    Resigned = 7,

    [Description("Sẵn sàng")]

    Active = Available,
    [Description("Sẵn sàng")]
    Online = Available,
    [Description("Sẵn sàng")]
    SanSang = Available,
    [Description("Sẵn sàng")]
    Working = Available,
    [Description("Ra ngoài")]
    StepAway = Away,
    [Description("Nghỉ")]
    Leave = Offline,
    [Description("Nghỉ")]
    Nghi = Offline,
    [Description("Nghỉ")]
    OnLeave = Offline,
    [Description("Tạm ngưng nhận khách")]
    Suspended = StoppedReceiving,
    [Description("Tạm ngưng nhận khách")]
    PauseIncomingDisabled = StoppedReceiving,
    [Description("Ngoài giờ làm việc")]
    OutsideWorkingHours = OutOfWorkingHours,
    [Description("Đã nghỉ việc")]
    LeftTheJob = Resigned,
}
