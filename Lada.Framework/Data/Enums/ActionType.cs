using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Hành động trên xe tải: nhận xe, trả xe, đổ dầu.
/// </summary>
public enum ActionType
{
    [Description("Nhận xe")]
    Received = 1,
    [Description("Trả xe")]
    Returned = 2,
    [Description("Đổ dầu")]
    Refuel = 3
}
