using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Trạng thái một đề bài trong kế hoạch nội dung. DRAFTED (tên lúc tạo bài ghi) là Drafted.</summary>
public enum ContentTopicStatus
{
    [Description("Chưa dùng")]
    Unused = 0,
    [Description("Đã xếp lịch")]
    Queued = 1,
    [Description("Đã có bài")]
    Drafted = 2,
    [Description("Đã có bài")]
    DRAFTED = Drafted,
    [Description("Đã xuất bản")]
    PUBLISHED = 4,
    [Description("Ngừng dùng")]
    DEPRECATED = 5,
}
