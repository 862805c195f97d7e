using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Cách có được một ảnh của bài.</summary>
public enum ContentImageDecision
{
    [Description("Tạo bằng AI")]
    Generate = 0,
    [Description("Prompt AI")]
    AiPrompt = 1,
    [Description("Ảnh thật")]
    RealPhoto = 2,
    [Description("Làm tay bằng Canva")]
    ManualCanva = 3,
    [Description("Chèn chữ lên ảnh")]
    Overlay = 4,
    [Description("Ảnh gốc")]
    Original = 5,
    [Description("Không cần ảnh")]
    None = 6,
    [Description("Bỏ ảnh")]
    Drop = 7,
    [Description("Xoá bỏ")]
    XoaBo = 8,
}
