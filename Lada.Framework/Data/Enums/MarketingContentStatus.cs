using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Trạng thái một nội dung marketing do AI soạn.</summary>
public enum MarketingContentStatus
{
    [Description("Chờ duyệt")]
    PendingReview = 0,
    [Description("Đã duyệt")]
    Approved = 1,
    [Description("Từ chối")]
    Rejected = 2,
    [Description("Đã đăng")]
    Published = 3,
}
