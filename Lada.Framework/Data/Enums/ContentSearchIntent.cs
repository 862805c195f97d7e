using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Ý định tìm kiếm mà bài viết nhắm tới.</summary>
public enum ContentSearchIntent
{
    [Description("Giải đáp")]
    Informational = 0,
    [Description("Hướng dẫn")]
    HowTo = 1,
    [Description("Địa phương")]
    Local = 2,
    [Description("Tuyển dụng")]
    Recruitment = 3,
    [Description("Nhà đầu tư")]
    Investor = 4,
}
