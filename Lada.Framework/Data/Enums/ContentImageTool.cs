using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Công cụ làm ra ảnh.</summary>
public enum ContentImageTool
{
    [Description("GPT Image 2")]
    Gptimage2 = 0,
    [Description("GPT Image")]
    GptImage = 1,
    [Description("Nano Banana")]
    Nanobanana = 2,
    [Description("Nano Banana (cũ)")]
    NanoBanana = 3,
    [Description("Higgsfield")]
    Higgsfield = 4,
    [Description("Canva")]
    Canva = 5,
    [Description("Máy ảnh")]
    Camera = 6,
}
