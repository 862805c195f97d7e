using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Cách hiển thị nội dung bài học.
/// </summary>
public enum LessonDisplayType
{
    [Description("Văn bản")]
    Text = 1,
    [Description("Video")]
    Video = 2,
    [Description("Tài liệu")]
    Document = 3,
    [Description("Kết hợp")]
    Mixed = 4
}
