using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Vị trí lắp phụ tùng trên xe; None cho loại không cần vị trí.
/// </summary>
public enum ComponentPosition
{
    [Description("Không có")]
    None = 0,
    [Description("Trước trái")]
    FrontLeft = 1,
    [Description("Trước phải")]
    FrontRight = 2,
    [Description("Sau trái ngoài")]
    RearLeftOuter = 3,
    [Description("Sau trái trong")]
    RearLeftInner = 4,
    [Description("Sau phải trong")]
    RearRightInner = 5,
    [Description("Sau phải ngoài")]
    RearRightOuter = 6,
    [Description("Giữa trái ngoài")]
    MidLeftOuter = 7,
    [Description("Giữa trái trong")]
    MidLeftInner = 8,
    [Description("Giữa phải trong")]
    MidRightInner = 9,
    [Description("Giữa phải ngoài")]
    MidRightOuter = 10,
    [Description("Lốp dự phòng")]
    Spare = 11
}
