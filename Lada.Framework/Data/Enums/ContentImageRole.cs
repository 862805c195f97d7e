using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Vai trò của một ảnh trong bài.</summary>
public enum ContentImageRole
{
    [Description("Ảnh bìa")]
    Cover = 0,
    [Description("Ảnh trong bài")]
    Inline = 1,
    [Description("Ảnh đại diện")]
    Thumbnail = 2,
    [Description("Ảnh đại diện + OG")]
    ThumbnailOg = 3,
    [Description("Banner")]
    Banner = 4,
    [Description("Ảnh nổi bật")]
    Featured = 5,
    [Description("Ảnh nội dung")]
    Content = 6,
}
