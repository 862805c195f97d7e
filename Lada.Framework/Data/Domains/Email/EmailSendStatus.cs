using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Email;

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
