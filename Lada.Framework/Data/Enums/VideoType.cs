using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>What an uploaded video is for; it chooses the folder it is stored in.</summary>
public enum VideoType
{
    [Description("Chung")]
    General = 1,
    [Description("Video bài viết")]
    Post = 2,
    [Description("Video sản phẩm")]
    Product = 3,
    [Description("Video bài học")]
    Lesson = 4
}
