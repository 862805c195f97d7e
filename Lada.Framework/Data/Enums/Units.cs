using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Đơn vị tính của vật tư, phụ tùng.
/// </summary>
public enum Units
{
    [Description("Cái")]
    Piece = 1,
    [Description("Bộ")]
    Set = 2,
    [Description("Lít")]
    Liter = 3,
    [Description("Kg")]
    Kilogram = 4,
    [Description("Mét")]
    Meter = 5,
    [Description("Lần")]
    Time = 6,
    [Description("Km")]
    Km = 7,
    [Description("Ngày")]
    Day = 8
}
