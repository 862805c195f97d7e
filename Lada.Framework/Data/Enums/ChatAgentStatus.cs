namespace Lada.Framework.Data.Enums;

/// <summary>
/// Tình trạng nhận khách của nhân viên chat. Các phần code gọi cùng một tình trạng bằng nhiều
/// tên (Available/Active/Online/SanSang...), nên các tên đó là bí danh của cùng một giá trị.
/// </summary>
public enum ChatAgentStatus
{
    Unknown = 0,
    /// <summary>Sẵn sàng nhận khách.</summary>
    Available = 1,
    /// <summary>Ra ngoài.</summary>
    Away = 2,
    Busy = 3,
    /// <summary>Nghỉ (tự khai, tính theo ngày).</summary>
    Offline = 4,
    /// <summary>Vắng dài ngày theo lịch nghỉ.</summary>
    OnLeave = 5,
    /// <summary>Quản lý tạm ngưng chia khách.</summary>
    StoppedReceiving = 6,
    OutOfWorkingHours = 7,
    /// <summary>Đã nghỉ việc.</summary>
    Resigned = 8,

    Active = Available,
    Online = Available,
    SanSang = Available,
    Working = Available,
    StepAway = Away,
    Leave = Offline,
    Nghi = Offline,
    Suspended = StoppedReceiving,
    PauseIncomingDisabled = StoppedReceiving,
    OutsideWorkingHours = OutOfWorkingHours,
    LeftTheJob = Resigned,
}
