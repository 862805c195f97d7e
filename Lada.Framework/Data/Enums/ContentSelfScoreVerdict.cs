using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Kết luận của bản tự chấm điểm bài viết.</summary>
public enum ContentSelfScoreVerdict
{
    [Description("Đạt")]
    Pass = 0,
    [Description("Đạt sau khi bổ sung số liệu")]
    PassAfterData = 1,
    [Description("Giữ lại")]
    Hold = 2,
    [Description("Sửa lại")]
    Revise = 3,
    [Description("Viết lại")]
    Rewrite = 4,
}
