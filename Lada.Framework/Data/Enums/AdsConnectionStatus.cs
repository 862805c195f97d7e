using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// State of a platform connection. Connected (Active where callers check a usable connection);
/// a failed authorization or probe is written Error and counted as AuthError by the issue list.
/// </summary>
public enum AdsConnectionStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đã kết nối")]
    Connected = 1,
    [Description("Đã kết nối")]
    Active = Connected,
    [Description("Lỗi xác thực")]
    Error = 2,
    [Description("Lỗi xác thực")]
    AuthError = Error,
    [Description("Hết hạn mức")]
    Exhausted = 3,
}
