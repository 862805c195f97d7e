namespace Lada.Framework.Data.Enums;

public enum ChatAgentStatus
{
    Unknown = 0,
    Active = 1,
    Available = 2,
    Away = 3,
    Busy = 4,
    Leave = 5,
    LeftTheJob = 6,
    Nghi = 7,
    Offline = 8,
    OnLeave = 9,
    Online = 10,
    OutOfWorkingHours = 11,
    OutsideWorkingHours = 12,
    PauseIncomingDisabled = 13,
    Resigned = 14,
    SanSang = 15,
    StepAway = 16,
    StoppedReceiving = 17,
    Suspended = 18,
    Working = 19,
}
