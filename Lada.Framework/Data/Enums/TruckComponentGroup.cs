/*
 * Groups of tracked truck parts.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Nhóm phụ tùng.
/// </summary>
public enum TruckComponentGroup
{
    /// <summary>
    /// Unknown is 0, so a part type with no group set falls under Unknown.
    /// </summary>
    [Description("Chưa phân nhóm")]
    Unknown = 0,
    [Description("Động cơ")]
    Engine = 1,
    [Description("Lốp")]
    Tire = 2,
    [Description("Phanh")]
    Brake = 3,
    [Description("Truyền động")]
    Transmission = 4,
    [Description("Điện")]
    Electric = 5,
    [Description("Thân vỏ")]
    Body = 6,
    [Description("Dầu, nước")]
    Fluid = 7,
    [Description("Khác")]
    Other = 8
}
