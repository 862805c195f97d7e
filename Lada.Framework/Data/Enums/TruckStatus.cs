using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái hồ sơ xe tải.
/// </summary>
public enum TruckStatus
{
    [Description("Đang hoạt động")]
    Active = 1,
    [Description("Ngừng hoạt động")]
    Inactive = 2
}
