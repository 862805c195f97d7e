using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Outcome of one send written to EmailLog.</summary>
public enum EmailSendStatus
{
    [Description("Chờ gửi")]
    Pending = 0,
    [Description("Đã gửi")]
    Sent = 1,
    [Description("Thất bại")]
    Failed = 2,
}
