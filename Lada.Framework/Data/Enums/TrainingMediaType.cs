using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại tệp đính kèm của bài học.
/// </summary>
public enum TrainingMediaType
{
    [Description("Hình ảnh")]
    Image = 1,
    [Description("Video")]
    Video = 2,
    [Description("Tài liệu")]
    Document = 3
}
