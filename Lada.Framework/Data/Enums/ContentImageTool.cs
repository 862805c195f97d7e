using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Công cụ làm ra ảnh. GptImage và NanoBanana là tên bộ kiểm kích thước dùng cho Gptimage2 và Nanobanana.</summary>
public enum ContentImageTool
{
    [Description("GPT Image 2")]
    Gptimage2 = 0,
    [Description("GPT Image 2")]
    GptImage = Gptimage2,
    [Description("Nano Banana")]
    Nanobanana = 2,
    [Description("Nano Banana")]
    NanoBanana = Nanobanana,
    [Description("Higgsfield")]
    Higgsfield = 4,
    [Description("Canva")]
    Canva = 5,
    [Description("Máy ảnh")]
    Camera = 6,
}
