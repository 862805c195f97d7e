/*
 * Role of an image in an article, with only two values and many aliases.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Vai trò của một ảnh trong bài.</summary>
public enum ContentImageRole
{
    [Description("Ảnh đại diện")]
    Cover = 0,
    [Description("Ảnh trong bài")]
    Inline = 1,
    /// <summary>
    /// Thumbnail, ThumbnailOg, Banner and Featured all equal Cover, which is 0; Content equals
    /// Inline, which is 1.
    /// </summary>
    [Description("Ảnh đại diện")]
    Thumbnail = Cover,
    [Description("Ảnh đại diện")]
    ThumbnailOg = Cover,
    [Description("Ảnh đại diện")]
    Banner = Cover,
    [Description("Ảnh đại diện")]
    Featured = Cover,
    [Description("Ảnh trong bài")]
    Content = Inline,
}
