using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Trạng thái tin tuyển dụng.
/// </summary>
public enum JobStatus
{
    [Description("Chờ duyệt")]
    Pending = 0,
    [Description("Đang tuyển")]
    Approved = 1,
    [Description("Đã tuyển đủ")]
    Fulfilled = 2,
    [Description("Đang tuyển")]
    CoviecLam = Approved
}
