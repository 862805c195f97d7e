using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Kết quả một lần gọi mô hình AI (AiCallLog.Status).</summary>
public enum AiCallStatus
{
    [Description("Đang gọi")]
    Pending = 0,
    [Description("Thành công")]
    Success = 1,
    [Description("Thất bại")]
    Failed = 2,
}
