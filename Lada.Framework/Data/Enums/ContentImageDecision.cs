/*
 * Ways an article image is obtained, with several alias names sharing one value.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Cách có được một ảnh của bài.</summary>
public enum ContentImageDecision
{
    [Description("Tạo bằng AI")]
    Generate = 0,
    [Description("Tạo bằng AI")]
    AiPrompt = Generate,
    /// <summary>
    /// RealPhoto and ManualCanva point to members declared below them, which C# allows, so they
    /// equal 5 and 4. No member has 1, 2 or 3.
    /// </summary>
    [Description("Ảnh gốc")]
    RealPhoto = Original,
    [Description("Chèn chữ lên ảnh")]
    ManualCanva = Overlay,
    [Description("Chèn chữ lên ảnh")]
    Overlay = 4,
    [Description("Ảnh gốc")]
    Original = 5,
    [Description("Không cần ảnh")]
    None = 6,
    [Description("Không cần ảnh")]
    Drop = None,
    [Description("Không cần ảnh")]
    XoaBo = None,
}
